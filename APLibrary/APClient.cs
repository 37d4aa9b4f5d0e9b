/*
 * Holds what the server knows about one device: fields copied from its HELLO, its login result and
 * pairing status, plus the socket and sender address that replies to the device go through.
 */
using System.Net;
using System.Net.Sockets;

namespace ZenvaToAP.Helper
{
    /// <summary>
    /// 扫描到的设备
    /// </summary>
    public class APClient
    {
        public string Serial { get; set; }
        public string HardwareAddress { get; set; }
        public string IpAddress { get; set; }
        public string SlaveIpAddress { get; set; }
        public string AdminStatus { get; set; }
        public string SupportCPE { get; set; }
        public bool Is_base_sta { get; set; }
        public ClientCommandStatus m_cmd_status = ClientCommandStatus.INITIAL;
        /// <summary>
        /// 应答用的监听端口与设备地址
        /// </summary>
        internal UdpClient m_socket;
        internal IPEndPoint m_endpoint;
    }
}
