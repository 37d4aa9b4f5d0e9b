/*
 * Runs the host side of a UDP device protocol: Start binds one socket on port 8899 per given
 * address, each read by its own background thread. Each datagram is parsed, applied to the shared
 * client list under m_lock by Update, then passed to the handler with its client. A HELLO from an
 * unknown mac adds a client and answers with LOGIN, and the LOGIN and CPEMATCH replies set
 * AdminStatus and m_cmd_status. Stop closes the sockets and empties the list, which also ends the
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZenvaToAP.Helper
{
    /// <summary>
    /// 监听CPE设备的UDP服务
    /// </summary>
    public class APServer
    {
        /// <summary>
        /// 监听端口，设备的HELLO发往此端口
        /// </summary>
        public const int SERVER_PORT = 8899;

        private readonly Action<APClient, APMessage> m_handler;
        private readonly object m_lock = new object();
        private readonly List<UdpClient> m_sockets = new List<UdpClient>();
        private readonly List<APClient> m_clients = new List<APClient>();
        /// <summary>
        /// Set by Start and sent as the password field of each LOGIN and CPEMATCH.
        /// </summary>
        private string m_passwordMd5;

        public APServer(Action<APClient, APMessage> handler)
        {
            m_handler = handler;
        }

        /// <summary>
        /// 已知设备的副本
        /// </summary>
        public List<APClient> Clients
        {
            // Only the list is copied: its APClient objects are the same instances the receive
            // threads keep updating, so callers can poll their fields.
            get { lock (m_lock) return new List<APClient>(m_clients); }
        }

        public void Start(List<IPAddress> ips, string passwordMd5)
        {
            m_passwordMd5 = passwordMd5;
            foreach (IPAddress ip in ips)
            {
                UdpClient socket = new UdpClient(new IPEndPoint(ip, SERVER_PORT));
                // Added before its thread starts, so Update's membership check accepts this
                // socket's first datagram.
                lock (m_lock) m_sockets.Add(socket);
                new Thread(() => ReceiveLoop(socket)) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            lock (m_lock)
            {
                foreach (UdpClient socket in m_sockets)
                    socket.Close();
                m_sockets.Clear();
                // With the list empty, the next HELLO from each device counts as new and gets
                // LOGIN again.
                m_clients.Clear();
            }
        }

        public void SendCPEMATCH(APClient client, string mode, string ssid, string key, int rejrssi, int distance, int rts, string htmode)
        {
            // Set before sending, so a reply arriving at once is not overwritten; Update moves it
            // to success or failure when the device answers.
            client.m_cmd_status = ClientCommandStatus.CPEMATCH_START;
            APMessage msg = new APMessage("CPEMATCH");
            msg["password"] = m_passwordMd5;
            msg["mode"] = mode;
            msg["ssid"] = ssid;
            msg["key"] = key;
            msg["rejrssi"] = rejrssi.ToString();
            msg["distance"] = distance.ToString();
            msg["rts"] = rts.ToString();
            msg["htmode"] = htmode;
            Send(client, msg);
        }

        private void Send(APClient client, APMessage msg)
        {
            byte[] data = msg.GetBytes();
            // Goes out through the socket the device's last HELLO arrived on, to the address it
            // came from; any listed client has these, since only HELLO adds clients.
            client.m_socket.Send(data, data.Length, client.m_endpoint);
        }

        private void ReceiveLoop(UdpClient socket)
        {
            while (true)
            {
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = socket.Receive(ref remote);
                }
                catch (SocketException)
                {
                    // Windows reports ICMP port unreachable from a device that went away; the loop only
                    // ends once Stop has closed this socket.
                    lock (m_lock)
                        if (!m_sockets.Contains(socket))
                            return;
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                APMessage msg = APMessage.Parse(data);
                APClient client = Update(socket, remote, msg);
                // Replies for a mac never seen in a HELLO give null and reach no handler; the
                // handler runs outside m_lock on this receive thread.
                if (client != null)
                    m_handler(client, msg);
            }
        }

        private APClient Update(UdpClient socket, IPEndPoint remote, APMessage msg)
        {
            lock (m_lock)
            {
                // A datagram read just before Stop closed the socket is dropped here, so it cannot
                // add a client to the list Stop just emptied.
                if (!m_sockets.Contains(socket))
                    return null;
                APClient client = m_clients.Find(c => c.HardwareAddress == msg["mac"]);
                switch (msg.Command)
                {
                    case "HELLO":
                        bool isNew = client == null;
                        if (isNew)
                        {
                            client = new APClient { HardwareAddress = msg["mac"] };
                            m_clients.Add(client);
                        }
                        client.Serial = msg["serial"];
                        client.SlaveIpAddress = msg["slave"];
                        client.SupportCPE = msg["cpe"];
                        client.IpAddress = remote.Address.ToString();
                        client.m_socket = socket;
                        client.m_endpoint = remote;
                        // Only the first HELLO triggers LOGIN; repeats just refresh the fields.
                        if (isNew)
                        {
                            APMessage login = new APMessage("LOGIN");
                            login["password"] = m_passwordMd5;
                            Send(client, login);
                        }
                        break;
                    case "LOGIN":
                        // Any result other than ok, including no result field, is recorded as
                        // 密码错误.
                        if (client != null)
                            client.AdminStatus = msg["result"] == "ok" ? "正常" : "密码错误";
                        break;
                    case "CPEMATCH":
                        if (client != null)
                            client.m_cmd_status = msg["result"] == "ok" ? ClientCommandStatus.CMEMATCH_SUCCSS : ClientCommandStatus.CMEMATCH_FAILED;
                        break;
                }
                return client;
            }
        }
    }
}
