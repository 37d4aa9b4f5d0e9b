/*
 * Checks APServer end to end over loopback against Device instances, which send HELLO to port 8899
 * and answer LOGIN and CPEMATCH. Scan starts the devices and a server holding the MD5 of "admin",
 * then polls until every device is listed with a login result; each test asserts on the listed
 * clients and stops the server in finally so the port is free for the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using CpeDevice;
using Xunit;
using ZenvaToAP.Helper;

namespace APLibrary.Tests
{
    // One class, so the tests that bind APServer.SERVER_PORT never run in parallel.
    public class APServerTests
    {
        private static void WaitFor(Func<bool> done)
        {
            // Polls up to 100 times, 50 ms apart, about 5 seconds in all, and returns without
            // failing on timeout, leaving the following asserts to fail.
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(50);
        }

        private static APServer Scan(params Device[] devices)
        {
            foreach (Device device in devices)
                device.Start();
            APServer server = new APServer((client, msg) => { });
            server.Stop();
            server.Start(new List<IPAddress> { IPAddress.Loopback }, ParseHelper.GetMD5("admin"));
            // AdminStatus stays null until a LOGIN reply arrives, so this waits for each device's
            // HELLO and login answer.
            WaitFor(() => server.Clients.Count == devices.Length && server.Clients.All(c => c.AdminStatus != null));
            return server;
        }

        [Fact]
        public void ScanFindsEachDeviceAndItsAdminStatus()
        {
            using Device fresh = new Device(IPAddress.Loopback, 1);
            using Device changed = new Device(IPAddress.Loopback, 2, "changed");
            using Device plainAp = new Device(IPAddress.Loopback, 3, "admin", "no");
            APServer server = Scan(fresh, changed, plainAp);
            try
            {
                Dictionary<string, APClient> found = server.Clients.ToDictionary(c => c.HardwareAddress);
                Assert.Equal(3, found.Count);
                APClient client = found[fresh.Mac];
                Assert.Equal(fresh.Serial, client.Serial);
                Assert.Equal("127.0.0.1", client.IpAddress);
                Assert.Equal("169.254.0.1", client.SlaveIpAddress);
                Assert.Equal("yes", client.SupportCPE);
                Assert.Equal("正常", client.AdminStatus);
                // Device 2 hashes "changed", which differs from the server's hash of "admin", so
                // it answers LOGIN with fail.
                Assert.Equal("密码错误", found[changed.Mac].AdminStatus);
                Assert.Equal("no", found[plainAp.Mac].SupportCPE);
                // A device with cpe=no still logs in; SupportCPE only records its answer.
                Assert.Equal("正常", found[plainAp.Mac].AdminStatus);

                server.Stop();
                server.Start(new List<IPAddress> { IPAddress.Loopback }, ParseHelper.GetMD5("admin"));
                // Stop emptied the list, and the new Start rebuilds it from the HELLOs the devices
                // send each second.
                Assert.Empty(server.Clients);
                WaitFor(() => server.Clients.Count == 3);
                Assert.Equal(3, server.Clients.Count);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void PairSendsEachCpeItsRoleAndRejectsAChangedPassword()
        {
            using Device first = new Device(IPAddress.Loopback, 11);
            using Device second = new Device(IPAddress.Loopback, 12);
            using Device changed = new Device(IPAddress.Loopback, 13, "changed");
            APServer server = Scan(first, second, changed);
            try
            {
                // The first device gets apwds and the others stawds; the stub accepts CPEMATCH
                // only with the right password and one of these modes.
                foreach (APClient m in server.Clients)
                    server.SendCPEMATCH(m, m.Serial == first.Serial ? "apwds" : "stawds", "CPE_abc", "key123", -85, 1000, 250, "HT20");
                // Ends once every client has its CPEMATCH reply, since SendCPEMATCH set each to
                // CPEMATCH_START.
                WaitFor(() => server.Clients.All(m => m.m_cmd_status != ClientCommandStatus.CPEMATCH_START));

                Dictionary<string, APClient> found = server.Clients.ToDictionary(c => c.HardwareAddress);
                Assert.Equal(ClientCommandStatus.CMEMATCH_SUCCSS, found[first.Mac].m_cmd_status);
                Assert.Equal(ClientCommandStatus.CMEMATCH_SUCCSS, found[second.Mac].m_cmd_status);
                Assert.Equal(ClientCommandStatus.CMEMATCH_FAILED, found[changed.Mac].m_cmd_status);
                Assert.Equal("apwds", first.Settings["mode"]);
                Assert.Equal("stawds", second.Settings["mode"]);
                Assert.Equal("CPE_abc", second.Settings["ssid"]);
                Assert.Equal("key123", second.Settings["key"]);
                Assert.Equal("-85", second.Settings["rejrssi"]);
                Assert.Equal("HT20", second.Settings["htmode"]);
                // The changed-password device rejected pairing, so its Settings stayed empty.
                Assert.Empty(changed.Settings);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
