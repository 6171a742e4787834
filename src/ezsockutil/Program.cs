using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Management;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Resources;
using System.Net;
using Microsoft.Win32;

namespace ezsockutil
{
    class Program
    {
        /// <summary>
        /// WinINet option codes passed to InternetSetOption so running programs reload proxy
        /// settings after the registry is edited.
        /// </summary>
        public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        public const int INTERNET_OPTION_REFRESH = 37;
        [DllImport("wininet.dll")]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        /// <summary>
        /// Physical adapter state, filled by getMasterConf; masterNicName feeds netsh,
        /// masterIfIndex feeds route, masterConf receives DNS changes.
        /// </summary>
        static string masterNicName = null;
        static ManagementObject masterConf = null;
        static int masterIfIndex = 0;
        /// <summary>
        /// TAP adapter state, filled by getTapConf and getTapNa; tapIfIndex pins the tunnel default
        /// route to the TAP interface.
        /// </summary>
        static int tapIfIndex = 0;
        static ManagementObject tapNa = null;
        static ManagementObject tapConf = null;
        /// <summary>
        /// Helper process name, used both to start the tunnel and to find and kill it on a mode
        /// change.
        /// </summary>
        static string hookexe = "ezsockhook.exe";
        /// <summary>
        /// First DefaultIPGateway of the physical adapter; every route to be kept off the tunnel is
        /// sent through it.
        /// </summary>
        static string gateway = null;
        

        /// <summary>
        /// 设置IP地址
        /// </summary>
        /// <param name="objMO">网络配置对象</param>
        /// <param name="ip">IP 地址</param>
        /// <param name="mask">掩码</param>
        public static void setIP(ManagementObject objMO, string ip, string mask)
        {
            try
            {
                // EnableStatic takes arrays, so a single address and mask are each wrapped in a
                // one-element array.
                ManagementBaseObject inPar = objMO.GetMethodParameters("EnableStatic");
                inPar["IPAddress"] = new string[] { ip };
                inPar["SubnetMask"] = new string[] { mask };
                objMO.InvokeMethod("EnableStatic", inPar, null);
            }
            catch (Exception e)
            {
                // Failures are only printed, so the caller continues even if the address was not
                // applied.
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// 设置dns
        /// </summary>
        /// <param name="mo">网络配置对象</param>
        /// <param name="dns">dns 数组</param>
        public static void setDns(ManagementObject mo, string[] dns)
        {
            // Unlike setIP there is no catch here, so a WMI failure propagates to the caller.
            ManagementBaseObject inPar = mo.GetMethodParameters("SetDNSServerSearchOrder");
            inPar["DNSServerSearchOrder"] = dns;
            mo.InvokeMethod("SetDNSServerSearchOrder", inPar, null);
        }

        /// <summary>
        /// 打印对象信息
        /// </summary>
        /// <param name="obj"></param>
        public static void printAll(ManagementObject obj)
        {
            // A null object prints nothing, not even the separator line.
            if (obj == null)
            {
                return;
            }
            foreach (var p in obj.Properties)
            {
                Console.WriteLine(p.Name + " " + p.Value);
            }
            Console.WriteLine("================");
        }

        /// <summary>
        /// 获取当前正在使用的物理网卡对象
        /// </summary>
        /// <returns></returns>
        public static ManagementObject getMasterConf()
        {
            // NetConnectionStatus=2 means connected, so only an enabled, connected PCI adapter
            // qualifies; the first one with a usable IP configuration wins.
            SelectQuery q = new SelectQuery("select * from Win32_NetworkAdapter where PhysicalAdapter = true AND PNPDeviceID LIKE 'pci%' and Installed = true and NetEnabled=true and NetConnectionStatus=2");
            ManagementObjectSearcher s = new ManagementObjectSearcher(q);
            ManagementObjectCollection o = s.Get();
            if (o == null)
            {
                return null;
            }
            foreach (ManagementObject m in o)
            {
                try
                {
                    // These fields are overwritten for each adapter tried, so they end up
                    // describing the last adapter examined.
                    masterNicName = m["NetConnectionID"].ToString();
                    masterIfIndex = Int32.Parse(m["InterfaceIndex"].ToString());

                    // The adapter and its configuration are different WMI classes, joined here by
                    // MAC address.
                    SelectQuery sq = new SelectQuery("select * from Win32_NetworkAdapterConfiguration where MACAddress='" + m["MACAddress"] + "'  and IPEnabled = true");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(sq);
                    ManagementObjectCollection moc = searcher.Get();
                    if (moc == null)
                    {
                        return null;
                    }
                    foreach (ManagementObject o2 in moc)
                    {
                        masterConf = o2;
                        // Records the gateway of the chosen adapter; an exception here is printed
                        // by the catch and the loop moves on to the next adapter.
                        gateway = ((string[])masterConf["DefaultIPGateway"])[0];
                        return o2;
                    }
                }
                catch (Exception e)
                {
                    // Errors for one adapter are printed and the search continues with the next.
                    Console.WriteLine(e.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// 取得TAP的配置对象
        /// </summary>
        /// <returns></returns>
        private static ManagementObject getTapConf()
        {
            // Takes the first configuration whose description starts with TAP-Windows and whose
            // service is tap0901.
            SelectQuery sq = new SelectQuery("select * from Win32_NetworkAdapterConfiguration where Description like 'TAP-Windows%' and ServiceName = 'tap0901'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(sq);
            ManagementObjectCollection moc = searcher.Get();
            if (moc == null)
            {
                return null;
            }
            foreach (ManagementObject o2 in moc)
            {
                tapConf = o2;
                // getTapNa reads tapConf, so tapConf must be assigned first.
                getTapNa();
                return o2;
            }
            return null;
        }

        /// <summary>
        /// 取得 tap 的适配器配置对象
        /// </summary>
        /// <returns></returns>
        private static ManagementObject getTapNa()
        {
            // Finds the TAP adapter object by MAC to get its connection name and interface index.
            SelectQuery sq = new SelectQuery("select * from Win32_NetworkAdapter where MACAddress='" + tapConf["MACAddress"] + "'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(sq);
            ManagementObjectCollection moc = searcher.Get();
            if (moc == null)
            {
                return null;
            }
            foreach (ManagementObject o2 in searcher.Get())
            {
                tapNa = o2;
                tapIfIndex = Int32.Parse(o2["InterfaceIndex"].ToString());
                return o2;
            }
            return null;
        }

        /// <summary>
        /// 使用netsh设置优先级 使得路由表中的 default 优先使用
        /// </summary>
        /// <param name="ifName"></param>
        /// <param name="enable"></param>
        private static void enableIgnoreDefaultRoute(string ifName, bool enable)
        {
            //netsh interface ip set interface 20 ignoredefaultroutes=enabled
            string paramStr = string.Format("interface ip set interface \"{0}\" ignoredefaultroutes={1}", ifName, enable ? "enabled" : "disabled");
            // The interface is addressed by its connection name, quoted so that names with spaces
            // work.
            exeAndWaitEnd("netsh", paramStr);
        }

        private static void exeAndWaitEnd(string exe, string param)
        {
            try
            {
                Process proc = new Process();
                ProcessStartInfo start = new ProcessStartInfo(exe, param);
                start.CreateNoWindow = false;
                // Shell execution must be off for stdout and stderr to be redirected.
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                proc.ErrorDataReceived += DataReceivedHandler;
                proc.OutputDataReceived += DataReceivedHandler;
                proc.StartInfo = start;
                proc.Start();
                // Both streams are read asynchronously and echoed through DataReceivedHandler, so
                // a chatty child cannot stall on a full pipe while WaitForExit blocks.
                proc.BeginErrorReadLine();
                proc.BeginOutputReadLine();
                // Blocks until the child exits; for the tunnel helper this is the whole lifetime
                // of global mode.
                proc.WaitForExit();
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static void DataReceivedHandler(object sender, DataReceivedEventArgs args)
        {
            // Data is null when a stream closes, which prints an empty line.
            Console.WriteLine(args.Data);
        }

        /// <summary>
        /// 杀死进程
        /// <![CDATA[0 - Call Successful
        ///2 - Access Denied
        ///3 - Insufficient Privilege
        ///8 - Unknown Failure
        ///9 - Path Not Found
        ///21 - Invalid Parameter]]>
        ///  </summary>
        /// <param name="exeName"></param>
        private static void killProcess(string exeName)
        {
            // Escapes backslashes and single quotes so the name stays one WQL string literal.
            string safeName = exeName == null ? null : exeName.Replace("\\", "\\\\").Replace("'", "\\'");
            SelectQuery sq = new SelectQuery("select * from Win32_Process where Name = '"+safeName+"'");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(sq);
            foreach (ManagementObject o in searcher.Get())
            {
                var inPar = o.GetMethodParameters("Terminate");
                // Every process with a matching name is terminated, with exit code 0.
                inPar["Reason"] = 0;
                o.InvokeMethod("Terminate",inPar,null);
            }
        }
        /// <summary>
        /// 回滚设置
        /// </summary>
        private static void rollback()
        {
            // Resets DNS on the physical adapter to a fixed list instead of restoring earlier
            // servers.
            setDns(masterConf, new string[]{"8.8.8.8", "8.8.4.4"});
            // Reverses the netsh setting that startTun turns on.
            enableIgnoreDefaultRoute(masterNicName, false);

            // Removes the tunnel default route added by startTun; the proxy host route is left in
            // place.
            changeRoute("delete 0.0.0.0 mask 0.0.0.0 192.168.189.2 metric 6 ");
        }

        /// <summary>
        /// 全局模式
        /// </summary>
        private static void startTun(string proxyHost)
        {
            // Turns on the netsh ignoredefaultroutes setting for the physical adapter so the TAP
            // default route added below takes over.
            enableIgnoreDefaultRoute(masterNicName, true);
            // A host route to the proxy through the original gateway keeps the helper's own
            // connection out of the tunnel; metric 5 ranks it ahead of the metric 6 tunnel route.
            changeRoute(String.Format("add {0} {1} metric 5 if {2}",proxyHost,gateway, masterIfIndex));
            changeRoute(String.Format("add 0.0.0.0 mask 0.0.0.0 192.168.189.2 metric 6 if {0}", tapIfIndex));
            string tapName = "tap0901:\"" + tapNa["NetConnectionID"] +"\":192.168.189.1:192.168.189.0:255.255.255.0";
            string param = "--tundev "+tapName+" --netif-ipaddr 192.168.189.2 --netif-netmask 255.255.255.0 --socks-server-addr 127.0.0.1:9999 --udpgw-transparent-dns";
            // Blocks until the helper exits, then Main rolls back.
            exeAndWaitEnd(hookexe, param);
        }

        /// <summary>
        /// 设置路由
        /// </summary>
        /// <param name="route"></param>
        private static void changeRoute(string route)
        {
            // Arguments go straight to route.exe, so each string must be a complete route command
            // without the program name.
            exeAndWaitEnd("route", route);
        }

        /// <summary>
        /// 开启IE浏览器代理
        /// </summary>
        private static void enableIeProxy()
        {
             RegistryKey software = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
             // Points the current user's proxy at the local SOCKS endpoint; the settings-changed
             // and refresh calls below make running programs pick it up.
             software.SetValue("ProxyEnable", 1);
             software.SetValue("ProxyServer", "socks=127.0.0.1:9999");
             InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
             InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
        /// <summary>
        /// 关闭 IE 浏览器代理
        /// </summary>
        private static void disableIeProxy()
        {
            RegistryKey software = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
            // ProxyServer is left as written; only the enable flag is cleared.
            software.SetValue("ProxyEnable", 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }

        /// <summary>
        /// 批量生成路由表命令
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static LinkedList<string> batchAddRoute(string[] args)
        {
            LinkedList<string> cmds = new LinkedList<string>();
            // Arguments after the mode word are read in pairs as start and end addresses of a
            // range.
            for (int argsIndex = 1; argsIndex < args.Length; argsIndex += 2)
            {
                string prefix = args[argsIndex];
                string suffix = args[argsIndex + 1];
                string[] ps = prefix.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                string[] ss = suffix.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                // Pairs with an empty side after splitting on dots are skipped.
                if (ps.Length <= 0 || ss.Length <= 0)
                {
                    continue;
                }
                if (prefix.Equals(suffix))
                {
                    cmds.AddLast(string.Format("add {0} {1} metric 5",prefix,gateway));
                    continue;
                }
                string rs = "", ms = "";
                // Walks octets left to right; equal octets extend the prefix and add 255 to the
                // mask until the first differing octet decides the routes.
                for (int i = 0; i < 4; i++)
                {
                    // if equals
                    if (ps[i].Equals(ss[i]))
                    {
                        if (rs.Length <= 0)
                        {
                            rs = ps[i];
                        }
                        else
                        {
                            rs = rs + "." + ps[i];
                        }

                        if (ms.Length <= 0)
                        {
                            ms = "255";
                        }
                        else
                        {
                            ms += ".255";
                        }
                        continue;
                    }
                    if (ss[i].Equals("255"))
                    {
                        while (i < 4)
                        {
                            rs += ".0";
                            ms += ".0";
                            i++;
                        }
                        cmds.AddLast(string.Format("add {0} mask {1} {2} metric 5", rs.TrimStart('.'), ms.TrimStart('.'), gateway));
                        break;
                    }
                    short from = short.Parse(ps[i]);
                    int to = int.Parse(ss[i]);
                    for (short start = from; start <= to; start++)
                    {
                        string route = rs +"." +start;
                        string mask = ms + ".255";
                        for (int i2 = i + 1; i2 < 4; i2++)
                        {
                            route += ".0";
                            mask += ".0";
                        }
                        cmds.AddLast(string.Format("add {0} mask {1} {2} metric 5", route.TrimStart('.'), mask.TrimStart('.'), gateway));
                    }
                    break;
                }
            }
            return cmds;
        }

        static void Main(string[] args)
        {
            // With no arguments nothing is changed.
            if (args == null || args.Length <= 0)
            {
                return;
            }
            // Without a connected physical adapter nothing can be configured, so the program
            // exits.
            getMasterConf();
            if (masterConf == null)
            {
                return;
            }
            getTapConf();

            // If no TAP adapter exists, its installer is run and waited on, then the lookup is
            // repeated.
            if (tapConf == null)
            {
                exeAndWaitEnd("tap-windows-9.9.2.exe", "");
            }
            getTapConf();
            if (tapConf == null)
            {
                return;
            }
            // stop leaves a direct connection: no helper, rolled-back routes, proxy off.
            if ("stop".Equals(args[0]))
            {
                killProcess(hookexe);
                rollback();
                disableIeProxy();
                return;
            }
            // normal uses the system proxy and local DNS without the tunnel.
            if ("normal".Equals(args[0]))
            {
                killProcess(hookexe);
                rollback();
                enableIeProxy();
                setDns(masterConf, new string[] { "127.0.0.1" });
                return;
            }
            if ("global".Equals(args[0]))
            {
                killProcess(hookexe);
                rollback();
                setDns(masterConf, new string[] { "127.0.0.1" });
                setIP(tapConf, "192.168.189.1", "255.255.255.0");
                startTun(args[1]);
                // Runs only after the helper exits, undoing the routes and DNS of this session.
                rollback();
                return;
            }
            // route mode only prints the generated commands and changes no settings.
            if ("route".Equals(args[0]))
            {
                LinkedList<string> cmds = batchAddRoute(args);
                foreach (string cmd in cmds)
                {
                    Console.WriteLine(cmd);
                }
            }
        }
        
    }
}
