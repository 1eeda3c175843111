/*
 * Removes the scanner's scheduled task by running schtasks /Delete under TaskName, then logs the
 * exit code or the exception.
 */
using System;
using System.Diagnostics;

namespace ReadLockFile
{
    class ScheduleManager
    {
        /// <summary>
        /// The scan runs as a scheduled task named after the product folder under InstallLocation.
        /// </summary>
        public static string TaskName = "RMM Scanning Tool";

        public void DeleteSchedule()
        {
            CLog log = new CLog();
            try
            {
                // The quotes keep the name, which has spaces, as one argument, and /F deletes
                // without a prompt.
                ProcessStartInfo info = new ProcessStartInfo("schtasks", "/Delete /TN \"" + TaskName + "\" /F");
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                using (Process proc = Process.Start(info))
                {
                    // Waiting for exit makes ExitCode readable. A non-zero code is still logged as
                    // MSG, because only exceptions reach the catch.
                    proc.WaitForExit();
                    log.WtiteToLog("DeleteSchedule", "MSG", "schtasks exit code : " + proc.ExitCode);
                }
            }
            catch (Exception e)
            {
                // A failure to start schtasks is logged and not rethrown.
                log.WtiteToLog("DeleteSchedule", "ERR", e.Message);
            }
        }
    }
}
