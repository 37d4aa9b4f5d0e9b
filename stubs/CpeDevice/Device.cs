// Stand-in for a CPE radio device, which is hardware: it plays the device's side of the
// APServer protocol over UDP (HELLO each second, LOGIN and CPEMATCH answered), so that scan
// and pair can be tried without the radios.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace CpeDevice
{
    public class Device : IDisposable
    {
        /// <summary>
        /// APServer.SERVER_PORT
        /// </summary>
        public const int SERVER_PORT = 8899;

        public string Serial { get; }
        public string Mac { get; }
        /// <summary>
        /// Fields of the last CPEMATCH accepted: mode (the role), ssid, key, rejrssi, distance, rts, htmode.
        /// </summary>
        public Dictionary<string, string> Settings { get; private set; } = new Dictionary<string, string>();

        private readonly string m_slave;
        private readonly string m_cpe;
        private readonly string m_passwordMd5;
        private readonly IPEndPoint m_server;
        private readonly UdpClient m_socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        private Timer m_hello;

        public Device(IPAddress server, int number, string password = "admin", string cpe = "yes")
        {
            m_server = new IPEndPoint(server, SERVER_PORT);
            Serial = "CPE" + number.ToString("D4");
            Mac = "02:00:00:00:" + (number / 256).ToString("x2") + ":" + (number % 256).ToString("x2");
            m_slave = "169.254.0." + number % 256;
            m_cpe = cpe;
            m_passwordMd5 = Md5(password);
        }

        public void Start()
        {
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
            m_hello = new Timer(_ => Send("HELLO", "serial=" + Serial, "slave=" + m_slave, "cpe=" + m_cpe), null, 0, 1000);
        }

        public void Dispose()
        {
            m_hello?.Dispose();
            m_socket.Close();
        }

        private void ReceiveLoop()
        {
            while (true)
            {
                IPEndPoint remote = null;
                string text;
                try
                {
                    text = Encoding.UTF8.GetString(m_socket.Receive(ref remote));
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Console.WriteLine(Serial + " <- " + text.Replace('\n', ' '));
                string[] lines = text.Split('\n');
                Dictionary<string, string> fields = new Dictionary<string, string>();
                foreach (string line in lines.Skip(1))
                {
                    string[] kv = line.Split('=', 2);
                    if (kv.Length == 2)
                        fields[kv[0]] = kv[1];
                }
                bool passwordOk = fields.GetValueOrDefault("password") == m_passwordMd5;
                if (lines[0] == "LOGIN")
                {
                    Send("LOGIN", "result=" + (passwordOk ? "ok" : "fail"));
                }
                else if (lines[0] == "CPEMATCH")
                {
                    string mode = fields.GetValueOrDefault("mode");
                    bool ok = passwordOk && (mode == "apwds" || mode == "stawds");
                    if (ok)
                    {
                        fields.Remove("password");
                        Settings = fields;
                        Console.WriteLine(Serial + " " + (mode == "apwds" ? "base station" : "station") + ": "
                            + string.Join(", ", fields.Select(f => f.Key + "=" + f.Value)));
                    }
                    Send("CPEMATCH", "result=" + (ok ? "ok" : "fail"));
                }
            }
        }

        private void Send(string command, params string[] fields)
        {
            byte[] data = Encoding.UTF8.GetBytes(command + "\nmac=" + Mac + "\n" + string.Join("\n", fields));
            try
            {
                m_socket.Send(data, data.Length, m_server);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static string Md5(string text)
        {
            return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
