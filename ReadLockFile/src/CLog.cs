/*
 * Appends one tab-separated entry per call to a log file whose folder comes from an install
 * location read from the 32-bit view of the local-machine registry. Every call reopens the
 * registry key and the file and closes them before returning, so no handle is kept between calls.
 * A new file first gets a header block. Errors are shown in a message box rather than passed to
 * the caller.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
namespace ReadLockFile
{
    class CLog
    {
        public static string LogFileName = "ReadLockFile.log";
        public static string Separater = "=================================================================================";
        public static string registryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{4F5070E2-16CE-4769-BF0B-9C9DFE834481}";
        public static string keyName = "InstallLocation";
        /// <summary>
        /// Raw registry value from the latest call, overwritten on each call.
        /// </summary>
        public object InstalledPath;

        /// <summary>
        /// Sends text to an attached debugger or debug viewer, so diagnostics appear even when the
        /// log file cannot be written.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        /// <summary>
        /// Fun, Type and Msg are written unchanged as the last three tab-separated columns, so a
        /// tab inside them shifts the columns.
        /// </summary>
        public void WtiteToLog(string Fun, string Type, string Msg)
        {
            FileStream FS = null;
            StreamWriter SW = null;
            try
            {
                string LogFilePath = string.Empty;

                // Open the specific subkey in the HKEY_LOCAL_MACHINE hive
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey subKey = baseKey.OpenSubKey(registryPath))
                {
                    // A missing or unreadable key ends the call here, and the entry is not written
                    // anywhere.
                    if (subKey == null)
                    {
                        OutputDebugString($"The registry path '{registryPath}' does not exist or cannot be accessed.");
                        return;
                    }

                    // Read the value of the specified key
                    InstalledPath = subKey.GetValue(keyName);

                    if (InstalledPath != null)
                    {
                        OutputDebugString($"The value of '{keyName}' is: {InstalledPath}");
                        // A fixed relative folder is appended to the install location, for example
                        // "C:\App" becomes "C:\App\...\ApplicationLog".
                        LogFilePath = InstalledPath.ToString() + @"\RMM Scanning Tool\ApplicationLog";
                    }
                    else
                    {
                        OutputDebugString($"The key '{keyName}' does not exist in the specified path.");
                    }
                }

                
                if (Directory.Exists(LogFilePath) == false)
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(LogFilePath);
                }

                LogFilePath = LogFilePath + "\\" + LogFileName;
                OutputDebugString(LogFilePath);
                if (File.Exists(LogFilePath))
                {


                    // FileShare.ReadWrite lets other processes read or write the log while this
                    // entry is appended.
                    FS = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    SW = new StreamWriter(FS);
                }
                else
                {
                    FS = new FileStream(LogFilePath, FileMode.CreateNew, FileAccess.ReadWrite);
                    SW = new StreamWriter(FS);
                    SW.WriteLine("Application Name : ReadLockFile");
                    // The version comes from the ProductVersion of the running assembly's file.
                    SW.WriteLine("Version : " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion);
                    SW.WriteLine(Environment.NewLine);
                    SW.WriteLine("DateTime" + "\t" + "FunName" + "\t" + "Type" + "\t" + "Msg");
                    SW.WriteLine(Separater + Environment.NewLine);

                }
                // DateTime.Now.ToString() uses the current culture's date format, so timestamps
                // differ between machines.
                SW.WriteLine(DateTime.Now.ToString() + "\t" + Fun + "\t" + Type + "\t" + Msg);
                // Closing the writer flushes the buffered text to the file.
                SW.Close();
                SW.Dispose();
                FS.Close();
                FS.Dispose();
            }
            catch (Exception er)
            {
                // Any exception, whether from the registry, the folder or the file, ends here in a
                // modal box, and the caller never sees it.
                MessageBox.Show("Error : " + er.ToString());
            }
        }
    }
}
