/*
 * Pairs CPE radios in two timed stages: a scan through the chosen network adapter, then a push of
 * generated wireless settings to the devices found. Scan_Click restarts the APServer on the
 * adapter's IPv4 addresses and starts a 100 ms timer. Once the bar fills, ProcessTimer_Tick with
 * op_now 0 keeps the usable CPE clients in local_m. match_Click sends each of them a role and
 * settings, and the same tick with op_now 1 polls their command status until all report success or
 * it gives up. EntryStatus ties button states and op_now to each stage.
 */
using ZenvaToAP.Helper;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace CPETools2
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stages of a run. EntryStatus maps each stage to button states and to op_now, which picks
        /// what the timer tick does once the bar fills.
        /// </summary>
        public enum RunningStatus
        {
            INITIAL,
            SCANNING,
            SCAN_SUCCESS,
            SCAN_FAILED,
            MATCHING,
            MATCH_SUCCESS,
            MATCH_FAILED
        }
        /// <summary>
        /// 进度条控制定时器
        /// </summary>
        private DispatcherTimer mProcessTimer;
        /// <summary>
        /// 进度条递增
        /// </summary>
        private int mPorocess_value = 0;
        /// <summary>
        /// 0 while the tick handles a scan and 1 while it polls a match. EntryStatus sets it and
        /// ProcessTimer_Tick reads it.
        /// </summary>
        private int op_now = 0;
        /// <summary>
        /// Counts status checks in the match stage. match_Click resets it, and the tick compares it
        /// with 200 as the timeout.
        /// </summary>
        private int ProcessTimer_Tick_count = 0;
        /// <summary>
        /// AP server 监听端口
        /// </summary>
        private APServer m_APServer = null;
        /// <summary>
        /// Usable CPE devices from the last scan, with the first one marked as base station.
        /// RestAllInfo sets it to null, and the tick fills it once the scan bar is full.
        /// </summary>
        private IList <ZenvaToAP.Helper.APClient> local_m = null;
        /// <summary>
        /// 扫描使用的网卡
        /// </summary>
        private NetworkInterface m_selectedInf = null;
        /// <summary>
        /// Radio settings for the scene picked in SelectionModeChange, passed to SendCPEMATCH.
        /// These defaults hold until a scene is selected, and every scene there sets htmode to
        /// HT20.
        /// </summary>
        private int rejrssi = -95;
        private int rts = 2347;
        private int distance = 0;
        private string htmode = "HT40";
        public MainWindow()
        {
            InitializeComponent();
            RunningLog.Document.Blocks.Clear();
            // The build label comes from the last write time of the running assembly's file,
            // formatted as yyyyMMdd_HHmm.
            version.Text = "版本: v2.0." + "build" + System.IO.File.GetLastWriteTime(GetType().Assembly.Location).ToString("yyyyMMdd_HHmm");
            InitTimer();
            InitInf();
            Initmode();
            m_APServer = new APServer(UpdateAPclientFromMessage);
            EntryStatus(RunningStatus.INITIAL);
        }

        /// <summary>
        /// 初始化Timer
        /// </summary>
        private void InitTimer()
        {
            // Created only once. At 100 ms per tick and 5 per tick, the bar fills in 20 ticks,
            // about 2 seconds.
            if(mProcessTimer == null)
            {
                mProcessTimer = new DispatcherTimer();
                mProcessTimer.Tick += ProcessTimer_Tick;
                mProcessTimer.Interval = TimeSpan.FromMilliseconds(100);//100ms
            }
        }

        /// <summary>
        /// 移动log记录最后
        /// </summary>
        private void Logs(string log,int important)
        {
            Paragraph par = new Paragraph();
            Run logrun = new Run(log);
            par.Inlines.Add(logrun);
            // 1 writes green, 2 writes red, and any other value writes gray.
            if (important ==1)
                par.Foreground = Brushes.Green;
            else if(important==2)
                par.Foreground = Brushes.Red;
            else par.Foreground = Brushes.Gray;
            par.LineHeight = 1;
            RunningLog.Document.Blocks.Add(par);
            RunningLog.ScrollToEnd();
        }
    
        /// <summary>
        /// 设置程序运行时控件状态
        /// </summary>
        private void EntryStatus(RunningStatus status)
        {
            switch (status)
            {
                case RunningStatus.INITIAL:
                    op_now = 0;
                    Scan.IsEnabled = true;
                    match.IsEnabled = false;
                    scanInf.IsEnabled = true;
                    break;
                case RunningStatus.SCANNING:
                    op_now = 0;
                    Scan.IsEnabled = false;
                    match.IsEnabled = false;
                    scanInf.IsEnabled = false;
                    break;
                case RunningStatus.SCAN_SUCCESS:
                    op_now = 0;
                    Scan.IsEnabled = true;
                    match.IsEnabled = true;
                    scanInf.IsEnabled = true;
                    break;
                case RunningStatus.SCAN_FAILED:
                    op_now = 1;
                    Scan.IsEnabled = true;
                    match.IsEnabled = false;
                    scanInf.IsEnabled = true;
                    break;
                case RunningStatus.MATCHING:
                    op_now = 1;
                    Scan.IsEnabled = false;
                    match.IsEnabled = false;
                    scanInf.IsEnabled = false;
                    break;
                case RunningStatus.MATCH_SUCCESS:
                case RunningStatus.MATCH_FAILED:
                    op_now = 1;
                    Scan.IsEnabled = true;
                    match.IsEnabled = true;
                    scanInf.IsEnabled = true;
                    break;
            }
        }

        private void ProcessTimer_Tick(object sender, EventArgs e)
        {
            // Every tick adds 5, and nothing is checked until the value reaches 100, so each stage
            // first waits 20 ticks.
            mPorocess_value+=5;
            if(mPorocess_value >= 100)
            {
                // In the scan stage the value is reset and the timer stopped before clients are
                // examined, so a scan gets exactly one check.
                if (op_now == 0) {
                     process.Value = 100;
                    mPorocess_value = 0;
                    mProcessTimer.Stop();
                    int scanedcount = 0;
                    local_m = new List<ZenvaToAP.Helper.APClient>();
                    foreach (ZenvaToAP.Helper.APClient m in m_APServer.Clients)
                    {
                        // Only clients reporting CPE support with AdminStatus "正常" are kept. Other
                        // CPE clients are logged in red and not counted.
                        if (m.SupportCPE == "yes")//CPE设备
                        {
                            string hardwareAddr = m.HardwareAddress;
                            if (m.AdminStatus != "正常")
                            {
                                Logs("扫描到CPE设备 MAC："+ hardwareAddr+" IP " + m.IpAddress + " 非默认状态， 不能完成配对", 2);
                                continue;
                            }
                            scanedcount++;
                            // The first accepted device in server order becomes base station.
                            // Example: clients A (CPE), B (CPE, not default) and C (CPE) give
                            // scanedcount 2, with A as base and C as the other device.
                            if (scanedcount == 1) {
                                m.Is_base_sta = true;
                            }
                            else
                                m.Is_base_sta = false;
                            local_m.Add(m);
                            Logs("扫描到CPE设备 MAC："+ hardwareAddr + " IP " + m.IpAddress + "/" + m.SlaveIpAddress, 0);

                        }
                    }
                    // Fewer than two usable devices cannot be paired. local_m keeps them but is
                    // not shown, and match stays disabled.
                    if(scanedcount < 2)
                    {
                        Logs("扫描CPE设备不足两台("+scanedcount+")！", 2);
                        EntryStatus(RunningStatus.SCAN_FAILED);
                        return;
                    }
                    Logs("扫描成功！", 1);
                    Logs("扫描到" + scanedcount + "台有效CPE设备", 0);
                    clientLists.ItemsSource = null;
                    clientLists.ItemsSource = local_m;
                    EntryStatus(RunningStatus.SCAN_SUCCESS);
                    return;

                }
                else if(op_now == 1)
                {
                    // In the match stage the value stays at 100 or more, so every later tick
                    // checks again. The first device not yet at CMEMATCH_SUCCSS is logged and ends
                    // the loop.
                    bool allfinished = true;
                    foreach (ZenvaToAP.Helper.APClient m in local_m)
                    {
                        if (m.SupportCPE == "yes")
                        {
                            if(m.m_cmd_status!=ClientCommandStatus.CMEMATCH_SUCCSS)
                            {
                                allfinished = false;
                                Logs(m.Serial + " status " + m.m_cmd_status + " " + ProcessTimer_Tick_count, 1);
                                break;
                            }
                        }
                    }
                    ProcessTimer_Tick_count++;
                  

                    // Checks start at tick 20, and the 201st comes at tick 220, so pairing times
                    // out about 22 seconds after match_Click.
                    if (allfinished || ProcessTimer_Tick_count > 200)
                    {
                        mProcessTimer.Stop();
                        mPorocess_value = 0;
                        if(allfinished)
                        {
                            EntryStatus(RunningStatus.MATCH_SUCCESS);
                            Logs("配对成功,请检查信号灯状态！", 1);
                        }
                        else
                        {
                            // Failure is reported over every client the server holds, not only
                            // local_m. Clients still at CPEMATCH_START are named as silent, and
                            // those at CMEMATCH_FAILED as failed.
                            foreach (ZenvaToAP.Helper.APClient m in m_APServer.Clients)
                            {
                                if (m.m_cmd_status == ClientCommandStatus.CPEMATCH_START)
                                {
                                    Logs("CPE  " + m.HardwareAddress +" 没有响应！", 2);
                                }
                                else if (m.m_cmd_status == ClientCommandStatus.CMEMATCH_FAILED)
                                {
                                    Logs("CPE " + m.HardwareAddress + " 配置失败！", 2);
                                }
                            }
                            EntryStatus(RunningStatus.MATCH_FAILED);
                            Logs("配对失败,请重新扫描配对！",2);
                        }
                        return;

                    }
                }
            }
            // In the match stage this passes 100. The progress bar coerces its value to Maximum,
            // which RestAllInfo and match_Click set to 100, so the bar stays full.
            process.Value = mPorocess_value;
        }
        /// <summary>
        /// Clears results, fields and the log before a new scan. local_m stays null until the scan
        /// tick fills it again.
        /// </summary>
        private void RestAllInfo()
        {
            process.Visibility = Visibility.Visible;
            process.Maximum = 100;
            process.Value = 1;
            ssid.Text = "";
            key.Text = "";
            htmodeText.Visibility = Visibility.Hidden;
            channel.Visibility = Visibility.Hidden;
            hidden.Visibility = Visibility.Hidden;
            clientLists.ItemsSource = null;
            local_m = null;
            RunningLog.Document.Blocks.Clear();
        }

        private void UpdateAPclientFromMessage(APClient client, APMessage msg)
        {

        }

        private void InitInf()
        {
            
            // Only adapters that are up and are neither tunnel nor loopback are offered, and the
            // first one listed becomes the default.
            var infs = NetworkInterface.GetAllNetworkInterfaces();
            scanInf.DisplayMemberPath = "Name";
            foreach (var inf in infs)
            {
                if (inf.NetworkInterfaceType != NetworkInterfaceType.Tunnel && inf.NetworkInterfaceType != NetworkInterfaceType.Loopback && inf.OperationalStatus == OperationalStatus.Up)
                    scanInf.Items.Add(inf);
            }
            if (scanInf.Items.Count > 0)
            {
                scanInf.SelectedIndex = 0;
                m_selectedInf = (NetworkInterface)scanInf.SelectedItem;
            }

        }
        private void Initmode()
        {
            modeSelected.Items.Add("场景1：通用传输场景");
            modeSelected.Items.Add("场景2：近距传输,电梯监控场景");
            modeSelected.Items.Add("场景3：多点传输,1对N传输（1~3公里）");
            modeSelected.Items.Add("场景4：移动漫游,码头，驾校等");
            if (modeSelected.Items.Count > 0)
            {
                modeSelected.SelectedIndex = 0;
            }
        }
        private void SelectionModeChange(object sender, RoutedEventArgs e)
        {
            // Indexes follow the order in which Initmode added the scenes.
            if (modeSelected.SelectedIndex >= 0 && modeSelected.SelectedIndex < modeSelected.Items.Count)
            {
                try
                {
                    switch(modeSelected.SelectedIndex)
                    {
                        case 0:
                            distance = 0; rejrssi = -95; rts = 2347; htmode = "HT20";
                            break;
                        case 1:
                            distance = 1000; rejrssi = -85; rts = 250; htmode = "HT20";
                            break;
                        case 2:
                            distance = 3000; rejrssi = -85; rts = 64; htmode = "HT20";
                            break;
                        case 3:
                            distance = 2000; rejrssi = -70; rts = 250; htmode = "HT20";
                            break;
                    }
                }
                catch (Exception)
                {

                }
            }
            Console.WriteLine(distance);
            Console.WriteLine(rejrssi);
            Console.WriteLine(rts);
        }
        /// <summary>
        /// Returns every IPv4 unicast address of the adapter, or an empty list if it has none. IPv6
        /// addresses are skipped.
        /// </summary>
        private static List<IPAddress> getInfIPAddress(NetworkInterface adapter)
        {
            List<IPAddress> address = new List<IPAddress>();
            foreach (UnicastIPAddressInformation unicastIPAddressInformation in adapter.GetIPProperties().UnicastAddresses)
            {
                if(unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    address.Add(unicastIPAddressInformation.Address);
                }
            }
            return address;
        }
        private void scanInf_selected(object sender, RoutedEventArgs e)
        {
            if (scanInf.SelectedIndex >= 0 && scanInf.SelectedIndex < scanInf.Items.Count)
            {
                scanInfIp.Text = "";
                m_selectedInf = (NetworkInterface)scanInf.SelectedItem;
                try
                {
                    // The box ends up with the last IPv4 address listed and is disabled only when
                    // one exists. An exception while reading the adapter leaves the box empty.
                    foreach (UnicastIPAddressInformation unicastIPAddressInformation in m_selectedInf.GetIPProperties().UnicastAddresses)
                    {
                        if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            scanInfIp.Text = unicastIPAddressInformation.Address.ToString();
                            scanInfIp.IsEnabled = false;
                        }

                    }
                }
                catch (Exception)
                {
                    
                }
            }
        }
        private void Scan_Click(object sender, RoutedEventArgs e)
        {
            //停止原有ApServer
            RestAllInfo();
            // Buttons are locked before the server restarts, so no second scan or match can begin
            // meanwhile.
            EntryStatus(RunningStatus.SCANNING);
            var ips = getInfIPAddress((NetworkInterface)scanInf.SelectedItem);
            // The server is stopped before being started on the selected adapter's IPv4 addresses
            // with the MD5 digest from ParseHelper.
            m_APServer.Stop();
            m_APServer.Start(ips, ParseHelper.GetMD5("admin"));
            // mPorocess_value is 0 here because every stage that stops the timer resets it, so the
            // scan result is examined after 20 ticks.
            mProcessTimer.Start();
            Logs("开始扫描...",0);
        }
        /// <summary>
        /// Builds n characters drawn uniformly from 62 letters and digits, using a cryptographic
        /// generator.
        /// </summary>
        public string getStr(int n)
        {
            string str = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
      
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            using (System.Security.Cryptography.RandomNumberGenerator ram = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                byte[] buf = new byte[1];
                for (int i = 0; i < n; i++)
                {
                    System.Threading.Thread.Sleep(1);
                    do
                    {
                        ram.GetBytes(buf);
                    } while (buf[0] >= 256 - 256 % str.Length);
                    sb.Append(str.Substring(buf[0] % str.Length, 1));
                }
            }
            return sb.ToString();
        }
        private void match_Click(object sender, RoutedEventArgs e)
        {
            Console.Write(modeSelected);
            var ret = MessageBox.Show("开始下发配置?", "开始配对?", MessageBoxButton.OKCancel, MessageBoxImage.Warning);

            // Cancel returns before anything is generated or sent.
            if (ret != MessageBoxResult.OK)
                return;
            Logs("生成无线参数....", 0);
            // The SSID is "CPE_" plus 10 random characters, and the key is "key" plus 8, 11
            // characters in all. These locals shadow the ssid and key text boxes, hence the this.
            // prefix below.
            var ssid = "CPE_" + getStr(10);
            var key = "key"+ getStr(8);
            this.ssid.Text = ssid;
            this.key.Text = key;
            htmodeText.Text = htmode;
            htmodeText.Visibility = Visibility.Visible;
            channel.Visibility = Visibility.Visible;
            hidden.Visibility = Visibility.Visible;
            EntryStatus(RunningStatus.MATCHING);
            Logs("配置中 SSID : "+ssid+ ", Key: "+key, 0);
            process.Maximum = 100;
            process.Value = 1;

            string  base_sta_serial = "";
            // The base station is picked by Serial from the last scan; if none is marked,
            // base_sta_serial stays empty and every device is sent the station role.
            foreach (APClient m in local_m)
            {
                if(m.Is_base_sta)
                {
                    base_sta_serial = m.Serial;
                }
            }
            // Commands go only to the devices of the last scan; those rejected for their status are
            // left out.
            foreach (APClient m in local_m)
            {
                if (m.SupportCPE == "yes")
                {
                    // Scene values are read at send time, so changing the scene afterwards affects
                    // only later pairings.
                    if (m.Serial == base_sta_serial)
                        m_APServer.SendCPEMATCH(m, "apwds", ssid, key, rejrssi, distance, rts, htmode);
                    else
                        m_APServer.SendCPEMATCH(m, "stawds", ssid, key, rejrssi, distance, rts, htmode);
                }
            }
            Logs("下发配置中....", 0);
            // Reset before the timer starts, since the tick compares it with 200 to time the
            // pairing out.
            ProcessTimer_Tick_count = 0;
            mProcessTimer.Start();

        }
    }
}
