/*
 * Reads a scan result in nmap XML form line by line, copies each host's lines into its own file
 * under a temp folder, and hands a copy of that host's settings to a worker started with
 * BeginInvoke. Each worker asks the native RemoteAgent library (or, for the probe's own IPv4
 * address, the registry) whether an agent is installed, and then appends an Agent element to the
 * host file and to a shared status file. Main counts the hosts it hands off in TotalThread, and
 * CallBack counts the finished ones in CompleteThread. Main waits until the two counts match
 * before it closes the status root and moves the file into place. Option "SCAN_PINGOS" instead
 * merges OS lines from a second scan into existing host files, and "rmsch" only removes a
 * schedule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace ReadLockFile
{
    class Program
    {
        /// <summary>
        /// Matches WriteToFile, whose argument is a boxed Params value.
        /// </summary>
        public delegate void CheckStatus(Object s);
        /// <summary>
        /// Guards CompleteThread, which CallBack increments from worker completions.
        /// </summary>
        static object _completeThreadLock = new object();
        /// <summary>
        /// Serializes lines written to StatusWriter by workers that run in parallel.
        /// </summary>
        static object _statusWriterLock = new object();
        /// <summary>
        /// Incremented only by Main, once for each host handed off, before BeginInvoke is called,
        /// so the final wait always covers that host.
        /// </summary>
        public static int TotalThread = 0;
        public static int CompleteThread = 0;
        /// <summary>
        /// Holds the most recent delegate. Each host gets a new one, and the earlier async calls
        /// keep running regardless.
        /// </summary>
        static CheckStatus cs;
        /// <summary>
        /// First IPv4 address of this machine. Stays null if none is found, and then no host takes
        /// the local registry path.
        /// </summary>
        public static string LocalIP;
        /// <summary>
        /// Opened by Main in append mode. Written by workers under _statusWriterLock, and closed by
        /// Main only after every worker is counted complete.
        /// </summary>
        public static FileStream StatusWrite = null;
        public static StreamWriter StatusWriter = null;
        /// <summary>
        /// Setup versions read from version.ini. They are compared with the agent version a host
        /// reports.
        /// </summary>
        public struct SetupVersion
        {
           public String WndSetupVersion;
           public String LinuxSetupVersion;
           public String MACSetupVersion;
        }
        /// <summary>
        /// Replaced as a whole by GetSetupVersions each time a worker starts.
        /// </summary>
        public static SetupVersion version;

        /// <summary>
        /// Per-host settings. Because this is a struct, boxing it for BeginInvoke gives each worker
        /// its own copy of the fields. The StringBuilder fields still point at the same objects, so
        /// Main gives a field a new instance rather than changing the shared one.
        /// </summary>
        public struct Params
        {
            public StringBuilder strIP;
            public StringBuilder strUserName;
            public StringBuilder strPwd;
            public StringBuilder strLinuxUserName;
            public StringBuilder strLinuxPwd;
            public StringBuilder strMACUserName;
            public StringBuilder strMACPwd;
            public StringBuilder strHostname;
            public StringBuilder strReg32Path;
            public StringBuilder strReg64Path;
            public StringBuilder strRegKey;
            public bool bRRFlag;
            public StringBuilder strXMLPath;
            public String OSName;
            public String AllowQuickScan;
            public bool OsTagFound;
            public String AddressVendor;
            public String OSMatchName;
            public String OSClassType;
        }
        /// <summary>
        /// One candidate OS guess, built from a single osclass line of a host.
        /// </summary>
        private struct HostInfo
        {
            public string osfamily;
            public int accuracy;
            public string OSMatchName;
            public string OSClassType;
        }
        /// <summary>
        /// Native check of a remote host. The caller supplies empty StringBuilders with preset
        /// capacity as ANSI output buffers for InstallStatus, OSType, OSName, RegID, RMMVersion and
        /// ErrMsg. OSType also carries a value in. ErrCode is returned by reference.
        /// </summary>
        [DllImport("RemoteAgent.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool CheckSetupInstalled([MarshalAs(UnmanagedType.LPStr)]StringBuilder IP, [MarshalAs(UnmanagedType.LPStr)]StringBuilder UserName, [MarshalAs(UnmanagedType.LPStr)]StringBuilder Pwd,
                               [MarshalAs(UnmanagedType.LPStr)]StringBuilder HostName, [MarshalAs(UnmanagedType.LPStr)]StringBuilder Reg32Path, [MarshalAs(UnmanagedType.LPStr)]StringBuilder Reg64Path,
                               [MarshalAs(UnmanagedType.LPStr)]StringBuilder RegKey, bool RRFlag, [MarshalAs(UnmanagedType.LPStr)]StringBuilder InstallStatus, [MarshalAs(UnmanagedType.LPStr)]StringBuilder OSType,
                               [MarshalAs(UnmanagedType.LPStr)]StringBuilder OSName, [MarshalAs(UnmanagedType.LPStr)]StringBuilder RegID, [MarshalAs(UnmanagedType.LPStr)]StringBuilder RMMVersion,
                               [MarshalAs(UnmanagedType.LPStr)]StringBuilder ErrMsg, ref ushort ErrCode);
        /// <summary>
        /// Argument positions: 0 option, 1-2 Windows credentials, 3-4 Linux, 5-6 MAC, 7-8 registry
        /// paths, 9 registry key, 10 output folder, 11 scan file, 12 flag, 13 quick-scan switch.
        /// Too few arguments throws IndexOutOfRangeException, which the outer catch logs.
        /// </summary>
        static void Main(string[] args)
        {
            Params p = new Params();
            CLog log = new CLog();
            log.WtiteToLog("Main", "MSG", "Started");
            // Returns silently when another process with the same name is already running. Only
            // the "Started" log line has been written by then.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
                return;
            // Preset capacities. The command-line values below replace most of these buffers with
            // new ones sized to their text.
            p.strHostname = new StringBuilder(255);
            p.strUserName = new StringBuilder(255);
            p.strPwd = new StringBuilder(100);
            p.strLinuxUserName = new StringBuilder(255);
            p.strLinuxPwd = new StringBuilder(100);
            p.strMACUserName = new StringBuilder(255);
            p.strMACPwd = new StringBuilder(100);
            p.strReg32Path = new StringBuilder(255);
            p.strReg64Path = new StringBuilder(255);
            p.strRegKey = new StringBuilder(255);
            p.strXMLPath = new StringBuilder(255);
            StringBuilder strRRFlag = new StringBuilder(255);
            StringBuilder nmapXMLPath = new StringBuilder(255);

            FileStream readstream = null;
            StreamReader strm = null;
            StreamWriter writer = null;
            FileStream writestream = null;
           
            String strLine = string.Empty;
            string strIP = string.Empty;

            String strNewLine = string.Empty;
            String tempPath = string.Empty;
            String path = string.Empty;
            String strOption = string.Empty;

            p.AddressVendor = "";
            p.OSMatchName = "";
            p.OSClassType = "";
            try
            {
                strOption = args[0];
                
                // Only this option is trimmed and compared in lower case. It needs no argument
                // beyond the first.
                if (strOption.Trim().ToLower() == "rmsch")
                {
                    ScheduleManager scHandler = new ScheduleManager();
                    scHandler.DeleteSchedule();
                    return;
                }

                p.strUserName = new StringBuilder(args[1]);
                p.strPwd = new StringBuilder(args[2]);
                p.strLinuxUserName = new StringBuilder(args[3]);
                p.strLinuxPwd = new StringBuilder(args[4]);

                p.strMACUserName = new StringBuilder(args[5]);
                p.strMACPwd = new StringBuilder(args[6]);

                p.strReg32Path = new StringBuilder(args[7]);
                p.strReg64Path = new StringBuilder(args[8]);
                p.strRegKey = new StringBuilder(args[9]);
                p.strXMLPath = new StringBuilder(args[10]);
                nmapXMLPath = new StringBuilder(args[11]);
                strRRFlag = new StringBuilder(args[12]);
                p.AllowQuickScan = args[13];
                p.OSName = string.Empty;
                // "SCAN_PINGOS" only merges OS data into host files written by an earlier run, and
                // no workers are started. Options other than the three handled here do nothing
                // apart from logging that the run finished.
                if (strOption.ToUpper() == "SCAN_PINGOS")
                {
                    UpdateXML(p.strXMLPath, nmapXMLPath);
                }
                else
                {
                    if (strOption.ToUpper() == "SCAN_PING" || strOption.ToUpper() == "SCAN_OS")
                    {
                        p.bRRFlag = true;
                        // Only the exact text "0" clears the flag. Any other value, including an
                        // empty one, leaves it true.
                        if (strRRFlag.ToString() == "0")
                        {
                            p.bRRFlag = false;
                        }
                        // Takes the first IPv4 address of the local host name. WriteToFile
                        // compares this with each host's address to choose the local registry
                        // path.
                        foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                        {
                            if (ip.AddressFamily == AddressFamily.InterNetwork)
                            {
                                LocalIP = ip.ToString();
                                break;
                            }
                        }
                        log.WtiteToLog("Main", "MSG", "Probe IP : " + LocalIP);
                        tempPath = p.strXMLPath + "\\temp";
                        if (!Directory.Exists(tempPath))
                        {
                            Directory.CreateDirectory(tempPath);
                        }
                        tempPath = tempPath + "\\AgentStatus.xml";
                        // Append mode, shared so other readers can open it. The writer is shared
                        // by all workers, and its writes are guarded by _statusWriterLock.
                        StatusWrite = new FileStream(tempPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                        StatusWriter = new StreamWriter(StatusWrite);
                        StatusWriter.AutoFlush = true;
                        // Opens the root element. It is closed only after every worker has written
                        // its line.
                        StatusWriter.WriteLine("<AgentStatus>");
                        readstream = new FileStream(nmapXMLPath.ToString(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        strm = new StreamReader(readstream);

                        // Drops one trailing backslash so the paths built below have single
                        // separators. An empty folder argument throws here, at index -1, and the
                        // outer catch ends the run.
                        if (p.strXMLPath[p.strXMLPath.Length - 1] == '\\')
                        {
                            p.strXMLPath.Remove(p.strXMLPath.Length - 1, 1);
                        }
                        // The first line is read here and then replaced at once inside the loop,
                        // so it is never tested for a host element.
                        strLine = strm.ReadLine();
                       
                        // The scan file is expected one element per line, with "</nmaprun>" on its
                        // own line as the end marker. An interrupted scan ends at the file's end.
                        while (strLine != null && strLine != "</nmaprun>")
                        {
                            strLine = strm.ReadLine();
                            if (strLine != null)
                            {
                                // The trailing space keeps lines such as "<hostnames>" from being
                                // taken as the start of a host.
                                if (strLine.Contains("<host "))
                                {

                                    // Cleared for each host so values from the previous host don't
                                    // carry over.
                                    p.AddressVendor = "";
                                    p.OSMatchName = "";
                                    p.OSClassType = "";
                                    
                                    // The opening host line is kept so it can be written first,
                                    // once the address line has opened this host's file.
                                    strNewLine = strLine;
                                    
                                    List<HostInfo> nLstOSDetail = new List<HostInfo>();
                                    p.OsTagFound = false;
                                    // Reads this host's lines up to "</host>", or up to
                                    // "</runstats>" if the host is cut short.
                                    while (strLine != null && strLine != "</host>" && strLine != "</runstats>")
                                    {
                                        strLine = strm.ReadLine();

                                        if (strLine != null)
                                        {

                                            // Every line apart from "</host>" is written through
                                            // writer further down, so this address line must be
                                            // the first line read after the host line. Split on
                                            // quotes, a line of the form <address addr="A"
                                            // addrtype="ipv4"/> gives "A" at index 1.
                                            if (strLine.Contains("ipv4"))
                                            {
                                                strIP = strLine.Split('"')[1];
                                                // FileMode.Create empties any earlier file for the
                                                // same address. The file is named after the IP, so
                                                // each worker finds its host again by that name.
                                                writestream = new FileStream(p.strXMLPath + "\\temp\\" + strIP + ".xml", FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                                                writer = new StreamWriter(writestream);
                                                writer.WriteLine(strNewLine);
                                            }

                                            if (strLine.Contains("addrtype=\"mac\""))
                                            {
                                                // The MAC address line is a complete self-closing
                                                // element, so it parses alone. The vendor attribute
                                                // is used later to choose the Apple rule.
                                                XmlDocument xDoc = new XmlDocument();
                                                xDoc.LoadXml(strLine);
                                                XmlElement root = xDoc.DocumentElement;
                                                p.AddressVendor = (root.Attributes["vendor"] != null) ? root.Attributes["vendor"].InnerText : "";
                                            }

                                            if (strLine.Contains("<hostname "))
                                            {
                                                // Takes the first quoted value, which is the name
                                                // attribute of a line such as <hostname name="N"
                                                // type="PTR"/>.
                                                p.strHostname = new StringBuilder(strLine.Split('"')[1]);
                                            }


                                            // An osmatch line opens an element with children. The
                                            // text from "<osmatch" onward is given a closing tag
                                            // so it parses alone: <osmatch name="M" accuracy="90">
                                            // becomes <osmatch name="M" accuracy="90"></osmatch>.
                                            if (strLine.Contains("<osmatch"))
                                            {
                                                XmlDocument xDoc = new XmlDocument();
                                                string strOSMatchLine = strLine;
                                                int iMatchStrtIndex = strOSMatchLine.IndexOf("<osmatch");
                                                strOSMatchLine = strOSMatchLine.Substring(iMatchStrtIndex, (strOSMatchLine.Length - iMatchStrtIndex));
                                                xDoc.LoadXml((strOSMatchLine + "</osmatch>"));
                                                XmlElement root = xDoc.DocumentElement;
                                                p.OSMatchName = (root.Attributes["name"]!=null) ? root.Attributes["name"].InnerText : "";
                                            }
                                           
                                            
                                            String os_family = string.Empty;
                                            if (strLine.Contains("<osclass"))
                                            {
                                                try
                                                {
                                                    // OSName is reset for each osclass line, so the
                                                    // family name shown is that of the last class line
                                                    // seen.
                                                    p.OsTagFound = true;
                                                    p.OSName = "";


                                                    XmlDocument xDoc = new XmlDocument();
                                                    xDoc.LoadXml(strLine);
                                                    XmlElement root = xDoc.DocumentElement;
                                                    // Index 5 is the third quoted value. For <osclass
                                                    // type="T" vendor="V" osfamily="F" ...> the parts
                                                    // are 1 = T, 3 = V and 5 = F, so the attribute order
                                                    // matters.
                                                    os_family = strLine.Split('"')[5];

                                                    // The tests run in order and match substrings. A
                                                    // family containing "windows" wins over the others.
                                                    // Any family containing "mac", "ios" or "iphone"
                                                    // becomes "MAC".
                                                    if (os_family.ToUpper().Contains("WINDOWS"))
                                                    {
                                                        p.OSName = "Windows";
                                                        log.WtiteToLog("Main", "MSG", os_family);
                                                    }
                                                    else if (os_family.ToUpper().Contains("LINUX"))
                                                    {
                                                        p.OSName = "Linux";
                                                        log.WtiteToLog("Main", "MSG", os_family);
                                                    }
                                                    else if (os_family.ToUpper().Contains("MAC"))
                                                    {
                                                        log.WtiteToLog("Main", "MSG", "it is modfied");
                                                        p.OSName = "MAC";
                                                    }
                                                    else if (os_family.ToUpper().Contains("IOS"))
                                                    {
                                                        log.WtiteToLog("Main", "MSG", "it is modfied");
                                                        p.OSName = "MAC";
                                                    }
                                                    else if (os_family.ToUpper().Contains("IPHONE"))
                                                    {
                                                        log.WtiteToLog("Main", "MSG", "it is modfied");
                                                        p.OSName = "MAC";
                                                    }
                                                    else if (p.OSName.Equals(""))
                                                    {
                                                        p.OSName = os_family;
                                                    }

                                                    // Only class lines with a type attribute become
                                                    // candidates. A missing or non-numeric accuracy
                                                    // attribute throws, and the empty catch drops that
                                                    // candidate, although OSName has already been set.
                                                    if (root.Attributes["type"] != null)
                                                    {
                                                        int accuracy = Convert.ToInt16(root.Attributes["accuracy"].Value);
                                                        // Records the name from the latest osmatch line read
                                                        // before this class line.
                                                        nLstOSDetail.Add(new HostInfo { osfamily = p.OSName, accuracy = accuracy, OSClassType = root.Attributes["type"].InnerText, OSMatchName = p.OSMatchName });
                                                    }
                                                }
                                                catch (Exception)
                                                {
                                                }
                                            }
                                            if (strLine != "</runstats>")
                                            {
                                                if (strLine == "</host>")
                                                {
                                                    try
                                                    {
                                                        // Picks the first candidate with the highest
                                                        // accuracy. For (Windows, 96, general purpose) and
                                                        // (Linux, 98, specialized), the Apple-vendor rule
                                                        // picks Windows and the other rule picks Linux. With
                                                        // the Apple rule and no general-purpose candidate,
                                                        // Max throws on the empty sequence, and the catch
                                                        // keeps the OSName set by the last class line.
                                                        if (nLstOSDetail.Count > 0)
                                                        {
                                                            if ((p.AddressVendor.Contains("Apple")))
                                                            {
                                                                // This branch leaves OSClassType empty, so a later
                                                                // fallback in WriteToFile shows "SNMP" rather than a
                                                                // device class.
                                                                int maxAccuracy = nLstOSDetail.Where(c => c.OSClassType == "general purpose").Select(c => c.accuracy).Max();
                                                                foreach (var item in nLstOSDetail.Where(c => c.accuracy == maxAccuracy && c.OSClassType== "general purpose"))
                                                                {
                                                                    p.OSName = item.osfamily;
                                                                    p.OSMatchName = item.OSMatchName;
                                                                    break;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                int maxAccuracy = nLstOSDetail.Max(c => c.accuracy);
                                                                foreach (var item in nLstOSDetail.Where(c => c.accuracy == maxAccuracy))
                                                                {
                                                                    p.OSName = item.osfamily;
                                                                    p.OSClassType = item.OSClassType;
                                                                    p.OSMatchName = item.OSMatchName;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch (Exception) { }

                                                    // The host file has to be closed before the worker
                                                    // opens it again by path.
                                                    writer.WriteLine(strLine);
                                                    writer.Close();
                                                    writer.Dispose();
                                                    writestream.Close();
                                                    writestream.Dispose();
                                                    TotalThread++;
                                                    // The address is assigned just before boxing, so the
                                                    // copy handed to the worker carries this host's IP.
                                                    p.strIP = new StringBuilder(strIP);
                                                    cs = new CheckStatus(WriteToFile);
                                                    // Boxing p copies the struct. Later changes to
                                                    // Main's p don't reach this worker, except changes
                                                    // made inside a StringBuilder it shares.
                                                    cs.BeginInvoke( p, new AsyncCallback(CallBack), null);
                                                    // A new instance, so the worker's copy still points
                                                    // at this host's name.
                                                    p.strHostname = new StringBuilder("");
                                                    p.OSName = string.Empty;
                                                }
                                                else
                                                {

                                                    writer.WriteLine(strLine);
                                                }
                                            }
                                        }
                                    }

                                }
                               
                                // Runs after every line of the outer loop. StreamWriter accepts
                                // repeated Close calls, so a writer closed earlier is harmless
                                // here.
                                if (writer != null)
                                {
                                    writer.Close();
                                }
                            }
                            // Each line of the outer loop waits 100 ms, so a scan file with 600
                            // such lines takes at least a minute. Lines read inside a host don't
                            // wait.
                            Thread.Sleep(100);
                        }
                        // Waits until CallBack has counted every worker, because the status file
                        // is closed and moved next.
                        while (TotalThread != CompleteThread)
                        {
                            Thread.Sleep(10);
                        }
                        StatusWriter.WriteLine("</AgentStatus>");
                        if (StatusWriter != null)
                        {
                            StatusWriter.Close();
                        }
                        if (StatusWrite != null)
                        {
                            StatusWrite.Close();
                        }
                        // Moves the finished status file from the temp folder to the output
                        // folder. If the target already exists, File.Move throws and the outer
                        // catch logs it.
                        path = p.strXMLPath + "\\AgentStatus.xml";
                        if (File.Exists(tempPath))
                        {
                            File.Move(tempPath, path);
                        }
                        if (strm != null)
                        {
                            strm.Close();
                        }
                        if (readstream != null)
                        {
                            readstream.Close();
                        }
                    }
                }
                log.WtiteToLog("Main", "MSG", "Readlock Finsihed");

            }
            catch (Exception e)
            {
                log.WtiteToLog("Main", "ERR", e.Message);
            }
        }

        /// <summary>
        /// Opens the second scan file. For each IPv4 address that already has a host file in
        /// XMLPath, it reads that file without its closing tag. It then adds the "&lt;os&gt;" line
        /// and every following line up to the tcptssequence line, writes the text back with
        /// "&lt;/host&gt;" restored, and returns true even when an error was only logged.
        /// </summary>
        private static bool UpdateXML(StringBuilder XMLPath, StringBuilder nmapXMLPath)
        {
            CLog log = new CLog();
            FileStream readstream = null;
            StreamReader srm = null;
            StreamWriter writer = null;
            string strLine = string.Empty;
            string strIP = string.Empty;
            string PathName = string.Empty;
            string strUniXML = string.Empty;
            bool bOSTAG = false;
            try
            {
                readstream = new FileStream(nmapXMLPath.ToString(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                srm = new StreamReader(readstream);

                if (XMLPath[XMLPath.Length - 1] == '\\')
                {
                    XMLPath.Remove(XMLPath.Length - 1, 1);
                }
                strLine = srm.ReadLine();
                while (strLine != null && strLine != "</nmaprun>")
                {
                    strLine = srm.ReadLine();
                    if (strLine != null)
                    {
                        // Unlike Main, this test has no trailing space, so lines such as
                        // "<hostnames>" also match.
                        if (strLine.Contains("<host"))
                        {
                            // The loop ends only on a line that is exactly "<tcptssequence>" or
                            // "</runstats>". Until then it keeps reading through later hosts, and
                            // each new address line switches PathName.
                            while (strLine != null && strLine != "<tcptssequence>" && strLine != "</runstats>")
                            {
                                strLine = srm.ReadLine();

                                if (strLine != null)
                                {
                                    if (strLine.Contains("ipv4"))
                                    {

                                        // Takes the first quoted value, as in Main, and looks for
                                        // that address's file in XMLPath itself, not in temp.
                                        strIP = strLine.Split('"')[1];
                                        PathName = XMLPath + "\\" + strIP + ".xml";
                                        if (File.Exists(PathName))
                                        {
                                            FileStream readstream1 = new FileStream(PathName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                                            StreamReader sr = new StreamReader(readstream1);
                                            strUniXML = sr.ReadToEnd();
                                            // When the file ends in "</host>" followed by a CR LF
                                            // line ending, that is 9 characters. Removing 8 of
                                            // them, starting 9 from the end, drops "</host>" and
                                            // the CR and leaves the LF.
                                            strUniXML = strUniXML.Remove(strUniXML.Length - 9, 8);
                                            sr.Close();
                                            readstream1.Close();
                                        }


                                    }
                                    if (strLine != "</runstats>")
                                    {
                                        if (File.Exists(PathName))
                                        {
                                            // Appends the tcptssequence line and a new "</host>",
                                            // then writes from the file's start. The new text is
                                            // longer than the old, so it covers every old byte
                                            // without truncation.
                                            if (strLine.Contains("<tcptssequence"))
                                            {
                                                strUniXML = strUniXML + System.Environment.NewLine + strLine + System.Environment.NewLine + "</host>";
                                                FileStream writestream1 = new FileStream(PathName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                                                writer = new StreamWriter(writestream1);
                                                writer.WriteLine(strUniXML);


                                                writer.Close();
                                                writestream1.Close();
                                                strUniXML = string.Empty;
                                                bOSTAG = false;
                                            }
                                            else if (strLine.Contains("<os>"))
                                            {
                                                strUniXML = strUniXML + System.Environment.NewLine + strLine;
                                                bOSTAG = true;
                                            }
                                            else if (bOSTAG)
                                            {
                                                strUniXML = strUniXML + System.Environment.NewLine + strLine;
                                            }


                                        }
                                    }
                                }
                            }

                        }
                        if (writer != null)
                        {
                            writer.Close();
                        }
                    }
                    Thread.Sleep(100);
                    
                }
            }
            catch (Exception ex)
            {
                log.WtiteToLog("UpdateXML", "ERR", ex.Message);
            }
            finally
            {
                if (srm != null)
                {
                    srm.Close();
                }
                if (readstream != null)
                {
                    readstream.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Runs once per host on a worker. It reads the host's temp file, fills the agent fields
        /// from the native check, from the local registry or from scan-based fallbacks, and writes
        /// the file back with an Agent element before "&lt;/host&gt;". It adds the same data, with
        /// IP and host name, to the shared status file, then moves the host file out of temp.
        /// </summary>
        static void WriteToFile(object str)
        {
            CLog log = new CLog();
            Program prog = new Program();
            Params p = (Params)str;
            String strRes1 = String.Empty;
            FileStream writestream = null;
            StreamWriter writerstream = null;
            FileStream readstream = null;
            StreamReader readerstream = null;
            try { 
           
            string strTempFile = p.strXMLPath + "\\temp\\" + p.strIP + ".xml";
            string strFile = p.strXMLPath + "\\" + p.strIP + ".xml";

            // The same temp file is opened once for writing and once for reading. Both use
            // ReadWrite sharing, so the two handles can be open at once.
            writestream = new FileStream(strTempFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            writerstream = new StreamWriter(writestream);

            readstream = new FileStream(strTempFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            readerstream = new StreamReader(readstream);

            StringBuilder InstallStatus = new StringBuilder(255);
            StringBuilder OSType = new StringBuilder(255);
            StringBuilder OSName = new StringBuilder(512);
            StringBuilder RegID = new StringBuilder(255);
            StringBuilder RMMVersion = new StringBuilder(255);
            StringBuilder ErrMsg = new StringBuilder(255);
            // Reloads version.ini for every host, replacing the shared version value as a whole.
            GetSetupVersions();

            //Windows OS type scan failed, consider it as QUICK SCANNING, so forcefully add OS = Windows to that node
            if (p.AllowQuickScan=="1" && p.OSName=="")
            {
                p.OSName = "Windows";
                log.WtiteToLog("Main", "MSG", "OSNAme is empty");
            }

            // Only these three families run a targeted check. Any other family, or an empty one
            // with quick scan off, takes the Windows-credential attempt further down.
            if (p.OSName == "Windows" || p.OSName == "Linux"|| p.OSName == "MAC")
            {
                log.WtiteToLog("Main", "READ_INSTALLED", p.strIP.ToString()+ "[OS = "+ p.OSName + "] Started Reading installed information");
                // For the probe's own address, the registry is read directly. That path doesn't
                // fill RMMVersion, so the version comparison below is skipped.
                if (LocalIP == p.strIP.ToString())
                {
                    log.WtiteToLog("Main", "MSG", "Calling GetLocalMachineDetails to retrieve Probe IP Agent data");
                    GetLocalMachineDetails(p.strReg32Path, p.strReg64Path, InstallStatus, OSType, OSName, RegID, ErrMsg);
                }
                else{
                    // The family is passed in through the OSType buffer, and the native call may
                    // write over it.
                    OSType = new StringBuilder(p.OSName);
                    if (p.OSName == "Windows")
                    {
                        prog.CallDeployTool(p.strIP, p.strUserName, p.strPwd, p.strHostname, p.strReg32Path, p.strReg64Path, p.strRegKey, p.bRRFlag, InstallStatus, OSType, OSName, RegID, RMMVersion, ErrMsg);
                        if (p.AllowQuickScan == "1" && ErrMsg.ToString().Contains("The user name or password is incorrect"))
                        {
                            OSType = new StringBuilder("Windows");
                        }
                    }
                    if (p.OSName == "Linux")
                    {
                        prog.CallDeployTool(p.strIP, p.strLinuxUserName, p.strLinuxPwd, p.strHostname, p.strReg32Path, p.strReg64Path, p.strRegKey, p.bRRFlag, InstallStatus, OSType, OSName, RegID, RMMVersion, ErrMsg);
                    }
                    if (p.OSName == "MAC")
                    {
                        prog.CallDeployTool(p.strIP, p.strMACUserName, p.strMACPwd, p.strHostname, p.strReg32Path, p.strReg64Path, p.strRegKey, p.bRRFlag, InstallStatus, OSType, OSName, RegID, RMMVersion, ErrMsg);
                    }
                    // A failed check leaves Windows unconfirmed, unless quick scan took the login rejection as proof.
                    if ((OSType.ToString() == "Windows") && (ErrMsg.ToString() != "") && !(p.AllowQuickScan == "1" && ErrMsg.ToString().Contains("The user name or password is incorrect")))
                    {
                        OSType = new StringBuilder("");
                    }
                }
                // Same strip as in UpdateXML: a file ending in "</host>" and a CR LF keeps
                // everything but those 8 characters, and the Agent element and a new closing tag
                // are added after it. The written text is longer than the file, so it covers all
                // of it.
                strRes1 = readerstream.ReadToEnd();
                strRes1 = strRes1.Remove(strRes1.Length - 9, 8);
                // The match name is escaped before it goes into an attribute value, and it is used
                // only when the check returned no OS name.
                string strOSMatchName = SecurityElement.Escape(p.OSMatchName);
                OSName = (string.IsNullOrEmpty(OSName.ToString())) ? (new StringBuilder(strOSMatchName)) : OSName;
                
                // Mark the agent as old when its version is lower than the setup version
                if (RMMVersion.ToString().Trim() != "")
                {
                    // The setup version is chosen by the OS name text returned for the host, not
                    // by the family from the scan.
                    if (OSName.ToString().ToUpper().Contains("WINDOWS"))
                    {
                        if (prog.CompareVersion(version.WndSetupVersion, RMMVersion.ToString()))
                        {
                            ErrMsg = new StringBuilder("Agent old version found");
                        }
                    }
                    else if (OSName.ToString().ToUpper().Contains("LINUX"))
                    {
                        if (prog.CompareVersion(version.LinuxSetupVersion, RMMVersion.ToString()))
                        {
                            ErrMsg = new StringBuilder("Agent old version found");
                        }
                    }
                    else if (OSName.ToString().ToUpper().Contains("MAC"))
                    {
                        if (prog.CompareVersion(version.MACSetupVersion, RMMVersion.ToString()))
                        {
                            ErrMsg = new StringBuilder("Agent old version found");
                        }
                    }
                }
                
                writerstream.WriteLine(strRes1 + "<Agent InstallStatus=\"" + InstallStatus + "\" OSType=\"" + OSType + "\" OSName=\"" + OSName + "\" Version=\"" + RMMVersion + "\" RegID=\"" + RegID + "\" ErrMsg=\"" + ErrMsg + "\"></" + "Agent" + ">" + System.Environment.NewLine + "</host>");
                log.WtiteToLog("Main", "READ_INSTALLED", p.strIP.ToString() + "Finished Reading installed information");
            }
            else
            {
                // Tries Windows credentials on a host of unknown family. The result goes into its
                // own buffer, while OSType stays empty unless set below.
                StringBuilder strOSType = new StringBuilder("Windows");
                prog.CallDeployTool(p.strIP, p.strUserName, p.strPwd, p.strHostname, p.strReg32Path, p.strReg64Path, p.strRegKey, p.bRRFlag, InstallStatus, strOSType, OSName, RegID, RMMVersion, ErrMsg);
                log.WtiteToLog("Main", "READ_INSTALLED using WMI ATTEMPT ", p.strIP.ToString() + ErrMsg.ToString() + ":" + OSType + ":" + OSName + ":" + InstallStatus);
                // Under this branch, a login rejection is taken as evidence of Windows, even when
                // quick scan is off.
                if (ErrMsg.ToString().Contains("The user name or password is incorrect"))
                {
                    OSType = new StringBuilder("Windows");
                }
                // Passes on whatever the check wrote into strOSType as the OS type.
                if (OSName.ToString().Contains("Windows"))
                {
                    OSType = strOSType;
                }
                if (RMMVersion.ToString().Trim() != "" && OSName.ToString().ToUpper().Contains("WINDOWS"))
                {
                    if (prog.CompareVersion(version.WndSetupVersion, RMMVersion.ToString()))
                    {
                        ErrMsg = new StringBuilder("Agent old version found");
                    }
                }
                // With no OS type, the device class is used. An empty class gives "SNMP", shown as
                // "Snmp" after lower-casing and title-casing. "specialized" becomes "Other
                // Device", and "general purpose" becomes "General Purpose". ErrMsg is cleared in
                // this case.
                if (OSType.ToString().Length == 0)
                {
                    OSType = (p.OSClassType == "") ? (new StringBuilder("SNMP")) : (new StringBuilder( p.OSClassType));
                    OSType = (OSType.ToString() == "specialized") ? (new StringBuilder("Other Device")) : OSType;
                    OSType = new StringBuilder(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(OSType.ToString().ToLower()));
                    // A host whose scan gave no OS family shows an empty type.
                    if (p.OSName.Equals(""))
                    {
                        OSType = new StringBuilder("");
                    }
                    ErrMsg = new StringBuilder("");
                    string strOSMatchName = SecurityElement.Escape(p.OSMatchName);
                    OSName = (string.IsNullOrEmpty(OSName.ToString())) ? (new StringBuilder(strOSMatchName)) : OSName;
                   
                }
                 

                strRes1 = readerstream.ReadToEnd();
                strRes1 = strRes1.Remove(strRes1.Length - 9, 8);
                writerstream.WriteLine(strRes1 + "<Agent InstallStatus=\"" + InstallStatus + "\" OSType=\"" + OSType + "\" OSName=\"" + OSName + "\" Version=\"" + RMMVersion + "\" RegID=\"" + RegID + "\" ErrMsg=\"" + ErrMsg + "\"></" + "Agent" + ">" + System.Environment.NewLine + "</host>");

                log.WtiteToLog("Main", "READ_INSTALLED ", p.strIP.ToString() + "Finished : Found SNMP ");

            }

           
            // Workers finish in any order, so the status file lists hosts in completion order, not
            // scan order.
            lock (_statusWriterLock)
            {
                StatusWriter.WriteLine("<Agent IP=\"" + p.strIP + "\" HostName=\"" + p.strHostname + "\" InstallStatus=\"" + InstallStatus + "\"" +
                           " OSType=\"" + OSType + "\" OSName=\"" + OSName + "\" Version=\"" + RMMVersion + "\" RegID=\"" + RegID + "\" ErrMsg=\"" + ErrMsg + "\">" +
                           "</Agent>");
            }
            if (readerstream != null) {
                readerstream.Close();
            }
            readerstream.Dispose();
            if (readstream != null) {
                readstream.Close();
            }
            readstream.Dispose();
            if (writerstream != null)
            {
                writerstream.Close();
            }
            writerstream.Dispose();
            if (writestream != null)
            {
                writestream.Close();
            }
            writestream.Dispose();
            // Moves the finished file from temp into the output folder. File.Move throws if a file
            // for this IP is already there, and the catch logs it.
            File.Move(strTempFile, strFile);
            }
            catch (Exception e)
            {
                string strip = "";
                // Guarded because p may still be its default, with a null strIP, if the exception
                // came before or during the cast.
                try
                {
                    strip = p.strIP.ToString();
                }
                catch (Exception)
                {
                }
                log.WtiteToLog("WriteToFile", "ERR", "IP : "+strip+" "+ e.Message);
            }
            finally
            {
                // The lines above close the streams only on success; this closes them after a failure too.
                if (readerstream != null) readerstream.Dispose();
                if (readstream != null) readstream.Dispose();
                if (writerstream != null) writerstream.Dispose();
                if (writestream != null) writestream.Dispose();
            }
        }
        

        /// <summary>
        /// Completion callback for each async WriteToFile. WriteToFile handles its own exceptions,
        /// so each host handed off is counted once here.
        /// </summary>
        private static void CallBack(IAsyncResult ar)
        {
            lock (_completeThreadLock)
            {
                CompleteThread++;
            }
        }
        /// <summary>
        /// Wraps the native check. It returns false only when the call itself throws, such as a
        /// missing DLL or entry point, and true otherwise, whatever the native result. ErrCode is
        /// not passed back.
        /// </summary>
        private bool CallDeployTool(StringBuilder strIP, StringBuilder strUserName, StringBuilder strPwd, StringBuilder strHostName,
                                    StringBuilder strReg32Path, StringBuilder strReg64Path, StringBuilder strRegKey, bool bRRFlag,
                                    StringBuilder strInstallStatus, StringBuilder strOSType, StringBuilder strOSName,
                                    StringBuilder strRegID, StringBuilder strVersion, StringBuilder strErrMsg)
        {
            CLog log = new CLog();
            try
            {
                ushort ErrCode = 0;
                CheckSetupInstalled(strIP, strUserName, strPwd, strHostName, strReg32Path, strReg64Path, strRegKey, bRRFlag, strInstallStatus, strOSType,
                                    strOSName, strRegID, strVersion, strErrMsg, ref ErrCode);
            }
            catch (Exception e)
            {
                log.WtiteToLog("CallDeployTool", "ERR", "IP : " + strIP + " : " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the buffers for the probe machine from HKLM. Callers pass empty buffers, since
        /// values are appended. RMMVersion is not filled.
        /// </summary>
        static bool GetLocalMachineDetails(StringBuilder strReg32Path, StringBuilder strReg64Path, StringBuilder InstallStatus, StringBuilder OSType, StringBuilder OSName, StringBuilder RegID, StringBuilder ErrMsg)
        {
            String strRegPath = string.Empty;
            String strInstallType = string.Empty;
            String strProgramFilesX86 = string.Empty;
            String strOSName = string.Empty;
                                                                                      
            CLog log = new CLog();
            try
            {
                // The presence of the "ProgramFilesDir (x86)" value is taken as 64-bit Windows,
                // which selects the 64-bit agent registry path.
                GetRegValue("Software\\Microsoft\\Windows\\CurrentVersion\\", "ProgramFilesDir (x86)", ref strProgramFilesX86);
                if (strProgramFilesX86.Length > 0)
                {
                    strRegPath = strReg64Path.ToString();
                }
                else
                {
                    strRegPath = strReg32Path.ToString();
                }
                GetRegValue("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", ref strOSName);
                OSName.Append(strOSName);

                // Product names containing "SERVER" or "SVR" in any case count as Server, and all
                // others as Desktop.
                if (strOSName.ToUpper().Contains("SERVER") || strOSName.ToUpper().Contains("SVR"))
                {
                    OSType.Append("Server");
                }
                else
                {
                    OSType.Append("Desktop");
                }
                 
                strOSName = string.Empty;
                GetRegValue(strRegPath, "RegID", ref strOSName);
                RegID.Append(strOSName);
                // Both branches write "Installed-". With no RegID, strInstallType is still empty,
                // so the status is exactly "Installed-".
                if (RegID.ToString().Length > 0)
                {
                    GetRegValue(strRegPath, "Type", ref strInstallType);
                    InstallStatus.Append("Installed-" + strInstallType);
                }
                else
                {                    
                    InstallStatus.Append("Installed-" + strInstallType);
                }                
            }
            catch (Exception e)
            {
                log.WtiteToLog("GetLocalMachineDetails", "ERR", e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads one value under HKEY_LOCAL_MACHINE as text. It returns true only when the key and
        /// value both exist. Otherwise RegVal keeps its incoming value and the result is false, and
        /// exceptions are logged.
        /// </summary>
        static bool GetRegValue(string RegPath, string RegKey, ref string RegVal)
        {
            object objVal = null;
            CLog log = new CLog();
            try
            {
                Microsoft.Win32.RegistryKey hKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegPath);
                if (hKey != null)
                {
                    objVal = hKey.GetValue(RegKey);
                    if (objVal != null)
                    {
                        hKey.Close();
                        RegVal = objVal.ToString();
                        return true;
                    }
                    hKey.Close();
                }
            }
            catch (Exception e)
            {
                log.WtiteToLog("GetRegValue", "ERR", e.Message);
                return false;
            }
            return false;
        }
        /// <summary>
        /// Reads the three setup versions from version.ini in the executable's folder. If the file
        /// is missing, all three stay null, and CompareVersion then marks any reported agent as
        /// old.
        /// </summary>
        static void GetSetupVersions()
        {
            SetupVersion setup = new SetupVersion();
            string PROBE_VER_FILE = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\version.ini";
            if (File.Exists(PROBE_VER_FILE))
            {
                IniManager iniProbe = new IniManager(PROBE_VER_FILE);
                setup.WndSetupVersion = iniProbe.IniReadValue("AgentSetup", "DPMA");
                setup.LinuxSetupVersion = iniProbe.IniReadValue("AgentSetup", "LinuxAgent32");
                setup.MACSetupVersion = iniProbe.IniReadValue("AgentSetup", "MACAgent");
            }
            // Filled in full before it replaces the shared copy, so a parallel worker never reads it half set.
            version = setup;
        }

        private bool CompareVersion(string SrcVersion, string DestVersion)
        {
            //Empty version file (newly added dependency files) in case of version file missings
            if (string.IsNullOrEmpty(SrcVersion))
            {
                // A null or empty setup version counts as newer, so the agent is reported as old.
                return true;
            }
            //Remove the dots before comparing to find whether the agent version is old
            if (DestVersion.Contains("."))
                DestVersion = DestVersion.Replace(".", "");
            int iSrcVersion = Convert.ToInt32(SrcVersion);
            int iDestVersion = Convert.ToInt32(DestVersion);

            if (iSrcVersion > iDestVersion)
            {
                return true;
            }
            return false;
        }
    }
}
