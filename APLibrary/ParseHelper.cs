/*
 * Hashes a string's UTF-8 bytes with MD5 into 32 lowercase hex characters; the tests pass this
 * string to APServer.Start as the password hash.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenvaToAP.Helper
{
    public static class ParseHelper
    {
        /// <summary>
        /// UTF-8 字节的MD5，小写十六进制
        /// </summary>
        public static string GetMD5(string text)
        {
            StringBuilder sb = new StringBuilder();
            using (MD5 md5 = MD5.Create())
            {
                // "x2" pads each byte to two digits, so byte 10 gives "0a", not "a".
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text)))
                    sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
