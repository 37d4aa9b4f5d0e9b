/*
 * Converts between a datagram and a command with key/value fields. Parse reads UTF-8 text split on
 * newlines, and GetBytes writes the command and then one key=value line per field, so keys and
 * values must hold no newline.
 */
using System.Collections.Generic;
using System.Text;

namespace ZenvaToAP.Helper
{
    /// <summary>
    /// 设备消息：一个数据报，首行命令字，其后每行 key=value
    /// </summary>
    public class APMessage
    {
        public string Command { get; private set; }
        private readonly Dictionary<string, string> m_fields = new Dictionary<string, string>();

        public APMessage(string command)
        {
            Command = command;
        }

        /// <summary>
        /// 字段值，没有该字段时为空串
        /// </summary>
        public string this[string key]
        {
            get { return m_fields.TryGetValue(key, out string value) ? value : ""; }
            set { m_fields[key] = value; }
        }

        public static APMessage Parse(byte[] data)
        {
            // Only the command line and the values are trimmed, so a trailing \r from CRLF text is
            // dropped from them, but keys are kept exactly as written.
            string[] lines = Encoding.UTF8.GetString(data).Split('\n');
            APMessage msg = new APMessage(lines[0].Trim());
            for (int i = 1; i < lines.Length; i++)
            {
                int eq = lines[i].IndexOf('=');
                // eq > 0 skips lines without '=' and lines starting with it, and a repeated key
                // keeps its last value; e.g. "LOGIN\nmac=x\nresult=ok " gives command LOGIN with
                // mac "x" and result "ok".
                if (eq > 0)
                    msg[lines[i].Substring(0, eq)] = lines[i].Substring(eq + 1).Trim();
            }
            return msg;
        }

        public byte[] GetBytes()
        {
            StringBuilder sb = new StringBuilder(Command);
            foreach (KeyValuePair<string, string> field in m_fields)
                sb.Append('\n').Append(field.Key).Append('=').Append(field.Value);
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
