/*
 * Runs ReadLockFile.exe end to end under Mono through ReadLockFileRun, each test in a temp folder
 * of its own. The tests check the log, the removal of the scheduled task, the INI helper, and the
 * per-host XML and AgentStatus.xml files that scans write from nmap XML. Hosts-file sections keyed
 * by IP supply credentials and recorded install data. The OS guesses in the scan decide which OS
 * type a host is given.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Xunit;
using static Tests.ReadLockFileRun;

namespace Tests
{
    public class ReadLockFileTests
    {
        [Fact]
        public void RunLogsUnderInstallLocationAndScanWithTooFewArgumentsLogsError()
        {
            ReadLockFileRun run = new ReadLockFileRun();
            // Only two of the fourteen arguments are given. The exit code is still 0, so the
            // failure shows only in the log.
            Assert.Equal(0, run.Run("SCAN_PING", "winuser"));

            string log = run.Log;
            Assert.StartsWith("Application Name : ReadLockFile", log);
            Assert.Contains("\tMain\tMSG\tStarted", log);
            // The ERR line carries the out-of-range exception's message, and no host files are
            // written.
            Assert.Contains("\tMain\tERR\tIndex was outside the bounds of the array.", log);
            Assert.Empty(Directory.GetFileSystemEntries(run.XmlDir));
        }

        [Fact]
        public void RmschDeletesTheScheduledTask()
        {
            ReadLockFileRun run = new ReadLockFileRun();
            // Run puts the stubs folder first on PATH and sets SCHTASKS_DIR to Tasks, so the task
            // is a file named after TaskName there.
            string task = Path.Combine(run.Tasks, "RMM Scanning Tool");
            File.WriteAllText(task, "");
            Assert.Equal(0, run.Run("rmsch"));

            Assert.False(File.Exists(task));
            Assert.Contains("\tDeleteSchedule\tMSG\tschtasks exit code : 0", run.Log);
        }

        [Fact]
        public void IniManagerWritesAndReadsValuesSectionsAndNames()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");
            ReadLockFile.IniManager ini = new ReadLockFile.IniManager(file);
            ini.IniWriteValue("AgentSetup", "DPMA", "100");
            ini.IniWriteValue("Other", "Key", "x");
            ini.IniWriteValue("AgentSetup", "MACAgent", "200");
            // Writing DPMA again replaces its value and keeps its place, as ReadSection shows
            // below.
            ini.IniWriteValue("AgentSetup", "DPMA", "300");

            // Lower-case section and key names still find the value, so lookups ignore case.
            Assert.Equal("300", ini.IniReadValue("agentsetup", "dpma"));
            // A missing key reads as an empty string.
            Assert.Equal("", ini.IniReadValue("AgentSetup", "Missing"));
            // Sections come back in the order they were first written.
            Assert.Equal(new[] { "AgentSetup", "Other" }, ini.SectionNames());
            Assert.Equal(new[] { "DPMA=300", "MACAgent=200" }, ini.ReadSection("AgentSetup"));
        }

        [Fact]
        public void ScanPingWritesAHostFileWithAgentPerHostAndAgentStatus()
        {
            ReadLockFileRun run = new ReadLockFileRun();
            // Only .10 has a hosts entry, and its credentials match the Windows user and password
            // that Scan passes.
            File.WriteAllText(run.Hosts, "[198.51.100.10]\nUserName=winuser\nPassword=winpass\nInstallStatus=Installed-Full\nOSType=Server\n"
                + "OSName=Windows Server 2019\nRegID=R10\nVersion=3.0.0\n");
            // The hosts are .10 (Windows 96, known), .11 (Linux 96, unknown) and .12 (Windows 90,
            // unknown).
            run.Scan("SCAN_PING", Nmap(Host("198.51.100.10", null, OsClass("general purpose", "Windows", 96)),
                Host("198.51.100.11", null, OsClass("general purpose", "Linux", 96)),
                Host("198.51.100.12", null, OsClass("general purpose", "Windows", 90))));

            XmlElement agent = run.Agent("198.51.100.10");
            // The Agent element is appended as the host element's last child.
            Assert.Equal(agent, agent.ParentNode.LastChild);
            Assert.Equal(new[] { "Installed-Full", "Server", "Windows Server 2019", "3.0.0", "R10", "" },
                new[] { "InstallStatus", "OSType", "OSName", "Version", "RegID", "ErrMsg" }.Select(agent.GetAttribute));
            // The Linux-guessed host with no hosts entry is recorded with the RPC error text.
            Assert.Equal("The RPC server is unavailable.", run.Agent("198.51.100.11").GetAttribute("ErrMsg"));
            // With no hosts entry, OSName comes from the osmatch name.
            Assert.Equal("Match 198.51.100.12", run.Agent("198.51.100.12").GetAttribute("OSName"));

            XmlDocument status = new XmlDocument();
            status.Load(Path.Combine(run.XmlDir, "AgentStatus.xml"));
            // The file order is not checked, so the entries are sorted; each pairs the IP with its
            // PTR host name.
            Assert.Equal(new[] { "198.51.100.10 host-198.51.100.10", "198.51.100.11 host-198.51.100.11", "198.51.100.12 host-198.51.100.12" },
                status.SelectNodes("/AgentStatus/Agent").Cast<XmlElement>().Select(a => a.GetAttribute("IP") + " " + a.GetAttribute("HostName")).OrderBy(s => s));
        }

        [Fact]
        public void ScanPingOsAddsTheOsLinesToExistingHostFiles()
        {
            ReadLockFileRun run = new ReadLockFileRun();
            // The first scan writes .20's file without OS lines, and SCAN_PINGOS then adds them.
            run.Scan("SCAN_PING", Nmap(Host("198.51.100.20", null)));
            run.Scan("SCAN_PINGOS", Nmap(Host("198.51.100.20", null, OsClass("general purpose", "Linux", 95)),
                Host("198.51.100.21", null, OsClass("general purpose", "Linux", 95))));

            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(run.XmlDir, "198.51.100.20.xml"));
            Assert.NotNull(doc.SelectSingleNode("/host/Agent"));
            Assert.Equal("Linux", ((XmlElement)doc.SelectSingleNode("/host/os/osmatch/osclass")).GetAttribute("osfamily"));
            // The OS lines are appended after the Agent element, ending with tcptssequence.
            Assert.Equal("tcptssequence", doc.DocumentElement.LastChild.Name);
            // SCAN_PINGOS only updates existing host files, so .21 gets none.
            Assert.False(File.Exists(Path.Combine(run.XmlDir, "198.51.100.21.xml")));
        }

        [Fact]
        public void BestOsGuessPicksTheCredentialsAndOldVersionsAreFlagged()
        {
            ReadLockFileRun run = new ReadLockFileRun();
            // The entries are .30 (Linux credentials, version 2.9.9), .31 (Mac credentials, 3.0.0)
            // and .32 (Windows user with a wrong password).
            File.WriteAllText(run.Hosts, "[198.51.100.30]\nUserName=linuser\nPassword=linpass\nInstallStatus=Installed-Full\nOSName=Ubuntu Linux\nVersion=2.9.9\n"
                + "[198.51.100.31]\nUserName=macuser\nPassword=macpass\nInstallStatus=Installed-Full\nOSName=MAC OS X\nVersion=3.0.0\n"
                + "[198.51.100.32]\nUserName=winuser\nPassword=other\n");
            // For .30, Linux 98 beats Windows 90. For .31, the general purpose Mac OS X guess at
            // 90 is chosen over a specialized Linux one at 98.
            run.Scan("SCAN_PING", Nmap(
                Host("198.51.100.30", "Dell", OsClass("general purpose", "Windows", 90), OsClass("general purpose", "Linux", 98)),
                Host("198.51.100.31", "Apple", OsClass("specialized", "Linux", 98), OsClass("general purpose", "Mac OS X", 90)),
                Host("198.51.100.32", null, OsClass("general purpose", "Windows", 98))));

            XmlElement linux = run.Agent("198.51.100.30"), mac = run.Agent("198.51.100.31");
            // Version 2.9.9 is flagged as old, and 3.0.0 is not.
            Assert.Equal(new[] { "Installed-Full", "Linux", "Agent old version found" }, new[] { "InstallStatus", "OSType", "ErrMsg" }.Select(linux.GetAttribute));
            Assert.Equal(new[] { "Installed-Full", "MAC", "" }, new[] { "InstallStatus", "OSType", "ErrMsg" }.Select(mac.GetAttribute));
            // A credential failure leaves OSType empty and records the error.
            Assert.Equal(new[] { "", "The user name or password is incorrect." }, new[] { "OSType", "ErrMsg" }.Select(run.Agent("198.51.100.32").GetAttribute));
        }

        [Fact]
        public void OtherFamiliesAreTriedAsWindowsAndQuickScanTakesHostsWithoutGuessAsWindows()
        {
            ReadLockFileRun run = new ReadLockFileRun();
            File.WriteAllText(run.Hosts, "[198.51.100.42]\nUserName=winuser\nPassword=winpass\nInstallStatus=Installed-Full\nOSName=Windows 10\n"
                + "[198.51.100.43]\nUserName=winuser\nPassword=other\n");
            // The last argument "1" turns on quick scan. Hosts .42 and .43 have no OS guess at
            // all.
            run.Scan("SCAN_PING", Nmap(Host("198.51.100.40", null, OsClass("specialized", "embedded", 95)),
                Host("198.51.100.41", null, OsClass("general purpose", "FreeBSD", 95)),
                Host("198.51.100.42", null), Host("198.51.100.43", null)), "1");

            XmlElement device = run.Agent("198.51.100.40");
            // A specialized, non-Windows family becomes Other Device, and a general purpose one
            // such as FreeBSD becomes General Purpose.
            Assert.Equal(new[] { "Other Device", "Match 198.51.100.40", "" }, new[] { "OSType", "OSName", "ErrMsg" }.Select(device.GetAttribute));
            Assert.Equal("General Purpose", run.Agent("198.51.100.41").GetAttribute("OSType"));
            Assert.Equal(new[] { "Installed-Full", "Windows 10" }, new[] { "InstallStatus", "OSName" }.Select(run.Agent("198.51.100.42").GetAttribute));
            // With no guess, .43 is tried as Windows and keeps that OSType despite its wrong
            // password.
            Assert.Equal("Windows", run.Agent("198.51.100.43").GetAttribute("OSType"));
        }

        [Fact]
        public void InterruptedScansEndAfterTheHostsTheyHold()
        {
            ReadLockFileRun run = new ReadLockFileRun();
            string scan = Nmap(Host("198.51.100.50", null), Host("198.51.100.51", null));
            // The XML is cut before the second host's address. The run still exits 0 and records
            // the complete first host.
            run.Scan("SCAN_PING", scan.Substring(0, scan.IndexOf("<address addr=\"198.51.100.51\"")));
            XmlDocument status = new XmlDocument();
            status.Load(Path.Combine(run.XmlDir, "AgentStatus.xml"));
            Assert.Equal("198.51.100.50", ((XmlElement)status.SelectSingleNode("/AgentStatus/Agent")).GetAttribute("IP"));

            scan = Nmap(Host("198.51.100.50", null, OsClass("general purpose", "Linux", 95)), Host("198.51.100.51", null));
            // The same cut in SCAN_PINGOS still adds .50's OS lines.
            run.Scan("SCAN_PINGOS", scan.Substring(0, scan.IndexOf("<address addr=\"198.51.100.51\"")));
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(run.XmlDir, "198.51.100.50.xml"));
            Assert.NotNull(doc.SelectSingleNode("/host/os/osmatch/osclass"));
        }

        [Fact]
        public void ProbeItselfIsReadFromTheLocalRegistry()
        {
            ReadLockFileRun run = new ReadLockFileRun();
            // The scanned host is this machine's first IPv4 address.
            string probe = Dns.GetHostAddresses(Dns.GetHostName()).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
            // These keys live under MONO_REGISTRY_PATH. The Agent32 key is the first of the
            // registry paths that Scan passes.
            SetRegistry(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Windows Server 2019");
            SetRegistry(@"SOFTWARE\Agent32", "RegID", "R-PROBE");
            SetRegistry(@"SOFTWARE\Agent32", "Type", "Full");
            run.Scan("SCAN_PING", Nmap(Host(probe, null, OsClass("general purpose", "Windows", 98))));

            // Type Full and RegID come from Agent32, and OSName comes from ProductName.
            Assert.Equal(new[] { "Installed-Full", "Server", "Windows Server 2019", "R-PROBE" },
                new[] { "InstallStatus", "OSType", "OSName", "RegID" }.Select(run.Agent(probe).GetAttribute));
        }
    }
}
