using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;

// ReadLockFile refuses a second running instance, so its runs go one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A run of the built ReadLockFile.exe under Mono, as the README starts it, in a temp folder of
    /// its own: InstallLocation, the XML folder, the REMOTEAGENT_HOSTS file and the task folder.
    /// </summary>
    class ReadLockFileRun
    {
        public static readonly string Exe = typeof(ReadLockFile.IniManager).Assembly.Location;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "readlockfile-" + Guid.NewGuid().ToString("N"));
        public string XmlDir => Path.Combine(Dir, "xml");
        public string Hosts => Path.Combine(Dir, "hosts.ini");
        public string Tasks => Path.Combine(Dir, "tasks");
        public string Log => File.ReadAllText(Path.Combine(Dir, "install", "RMM Scanning Tool", "ApplicationLog", "ReadLockFile.log"));

        static ReadLockFileRun()
        {
            // Mono keeps HKLM in this folder, for these tests and the runs they start.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "readlockfile-registry-" + Guid.NewGuid().ToString("N")));
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Exe), "version.ini"), "[AgentSetup]\nDPMA=300\nLinuxAgent32=300\nMACAgent=300\n");
        }

        public ReadLockFileRun()
        {
            Directory.CreateDirectory(XmlDir);
            Directory.CreateDirectory(Tasks);
            File.WriteAllText(Hosts, "");
            SetRegistry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{4F5070E2-16CE-4769-BF0B-9C9DFE834481}", "InstallLocation", Path.Combine(Dir, "install"));
        }

        public static void SetRegistry(string key, string name, string value)
        {
            using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(key))
            {
                subKey.SetValue(name, value);
                subKey.Flush();
            }
        }

        public int Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["REMOTEAGENT_HOSTS"] = Hosts;
            info.EnvironmentVariables["SCHTASKS_DIR"] = Tasks;
            info.EnvironmentVariables["PATH"] = Path.Combine(Path.GetDirectoryName(Exe), "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(info))
            {
                Assert.True(process.WaitForExit(120000), "ReadLockFile did not end");
                return process.ExitCode;
            }
        }

        /// <summary>A scan with all 14 arguments, as Main reads them, of the given nmap XML.</summary>
        public void Scan(string mode, string nmapXml, string quickScan = "0")
        {
            string scanFile = Path.Combine(Dir, "scan-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(scanFile, nmapXml);
            Assert.Equal(0, Run(mode, "winuser", "winpass", "linuser", "linpass", "macuser", "macpass",
                @"SOFTWARE\Agent32", @"SOFTWARE\Agent64", "RegID", XmlDir, scanFile, "1", quickScan));
        }

        public XmlElement Agent(string ip)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(XmlDir, ip + ".xml"));
            return (XmlElement)doc.SelectSingleNode("/host/Agent");
        }

        /// <summary>An nmap XML scan of the hosts, one element a line, as nmap writes it.</summary>
        public static string Nmap(params string[] hosts)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<nmaprun scanner=\"nmap\" args=\"nmap -O\" start=\"1\" version=\"7.93\" xmloutputversion=\"1.05\">\n"
                + string.Concat(hosts)
                + "<runstats><finished time=\"2\" elapsed=\"1\" exit=\"success\"/><hosts up=\"" + hosts.Length + "\" down=\"0\" total=\"" + hosts.Length + "\"/>\n</runstats>\n</nmaprun>\n";
        }

        /// <summary>A host element; a vendor adds a mac address line, and OS guesses an os element.</summary>
        public static string Host(string ip, string vendor, params string[] osClasses)
        {
            string os = osClasses.Length == 0 ? "" :
                "<os><portused state=\"open\" proto=\"tcp\" portid=\"22\"/>\n<osmatch name=\"Match " + ip + "\" accuracy=\"100\" line=\"1\">\n"
                + string.Join("\n", osClasses) + "\n</osmatch>\n</os>\n<tcptssequence index=\"260\" difficulty=\"Good luck!\" values=\"1,2\"/>\n";
            return "<host starttime=\"1\" endtime=\"2\"><status state=\"up\" reason=\"arp-response\" reason_ttl=\"0\"/>\n"
                + "<address addr=\"" + ip + "\" addrtype=\"ipv4\"/>\n"
                + (vendor == null ? "" : "<address addr=\"00:11:22:33:44:55\" addrtype=\"mac\" vendor=\"" + vendor + "\"/>\n")
                + "<hostnames>\n<hostname name=\"host-" + ip + "\" type=\"PTR\"/>\n</hostnames>\n" + os + "</host>\n";
        }

        public static string OsClass(string type, string family, int accuracy)
        {
            return "<osclass type=\"" + type + "\" vendor=\"Vendor\" osfamily=\"" + family + "\" osgen=\"X\" accuracy=\"" + accuracy + "\"><cpe>cpe:/o:vendor</cpe></osclass>";
        }
    }
}
