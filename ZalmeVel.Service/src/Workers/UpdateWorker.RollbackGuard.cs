/*
 * Arms and removes a Windows scheduled task that reinstalls a previous installer. ArmGuard writes
 * rollback.cmd and the task XML into the updates folder, then registers the task through Run and
 * schtasks; Disarm deletes that task by name. Between runs the script keeps a down-once.txt
 * marker. A running service clears it and a first miss creates it. A second miss runs the old
 * installer silently, then removes the task.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;

namespace ZalmeVel.Service.Workers {
    public sealed partial class UpdateWorker {

        /// <summary>Writes a script and a scheduled task that reinstall the previous version once the
        /// service has been found not running on two checks in a row.</summary>
        private bool ArmGuard(string prevInstaller) {
            // Returning false makes the caller report that the update proceeds without a guard.
            if (!OperatingSystem.IsWindows()) return false;
            try {
                string script = Path.Combine(UpdatesDir, "rollback.cmd");
                // Task runs are 4 minutes apart, so down-once.txt is what carries a first miss
                // over to the next run.
                File.WriteAllText(script,
                    "@echo off\r\n" +
                    "set M=\"" + Path.Combine(UpdatesDir, "down-once.txt") + "\"\r\n" +
                    // Never act on a running agent; only roll back after it was found down twice in a row.
                    "sc query ZalmeVel | find \"RUNNING\" >nul && (del %M% >nul 2>&1 & goto :eof)\r\n" +
                    "if not exist %M% (echo down > %M% & goto :eof)\r\n" +
                    "del %M% >nul 2>&1\r\n" +
                    "\"" + prevInstaller + "\" /S\r\n" +
                    "echo rolled back > \"" + Path.Combine(UpdatesDir, "rolled-back.txt") + "\"\r\n" +
                    "schtasks /Delete /TN " + GuardTask + " /F >nul 2>&1\r\n");

                string xmlPath = Path.Combine(UpdatesDir, "rollback-task.xml");
                // The XML declares UTF-16, so it is written with Encoding.Unicode to match. The
                // first run is 4 minutes after arming, in local time.
                File.WriteAllText(xmlPath, GuardXml(DateTime.Now.AddMinutes(4), script), System.Text.Encoding.Unicode);
                // The /F switch replaces any existing task of that name, which restarts its
                // schedule.
                var (code, txt) = Run("schtasks", $"/Create /F /TN {GuardTask} /XML \"{xmlPath}\"");
                // Any nonzero code counts as failure, including Run's negative ones.
                if (code != 0) { _log.LogWarning("Rollback guard not created ({Code}): {Out}", code, txt); return false; }
                _log.LogInformation("Rollback guard armed");
                return true;
            } catch (Exception ex) { _log.LogWarning(ex, "Could not arm the rollback guard"); return false; }
        }

        /// <summary>Task Scheduler XML for the rollback guard: runs the script as SYSTEM from <paramref name="start"/>,
        /// every 4 minutes for 20 minutes.</summary>
        internal static string GuardXml(DateTime start, string script) {
            // S-1-5-18 is the SYSTEM account. IgnoreNew stops a slow run from overlapping the next
            // one, and StartWhenAvailable runs a missed start late. The script path is
            // XML-escaped.
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
                   "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" +
                   "<Triggers><TimeTrigger>" +
                   "<StartBoundary>" + start.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "</StartBoundary>" +
                   "<Repetition><Interval>PT4M</Interval><Duration>PT20M</Duration><StopAtDurationEnd>true</StopAtDurationEnd></Repetition>" +
                   "<Enabled>true</Enabled>" +
                   "</TimeTrigger></Triggers>" +
                   "<Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>" +
                   "<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>" +
                   "<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>" +
                   "<StartWhenAvailable>true</StartWhenAvailable>" +
                   "<ExecutionTimeLimit>PT30M</ExecutionTimeLimit><Enabled>true</Enabled></Settings>" +
                   "<Actions Context=\"Author\"><Exec><Command>cmd.exe</Command>" +
                   "<Arguments>/c \"" + System.Security.SecurityElement.Escape(script) + "\"</Arguments>" +
                   "</Exec></Actions></Task>";
        }

        private void Disarm() {
            if (!OperatingSystem.IsWindows()) return;
            var (code, _) = Run("schtasks", $"/Delete /TN {GuardTask} /F");
            // Exit code 0 means a task existed and was deleted; otherwise nothing is reported.
            if (code == 0) _diag.Event("info", $"Running healthily on {ThisAssembly.Version}; rollback guard removed.");
        }

        private static (int, string) Run(string exe, string args) {
            try {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using var p = Process.Start(psi);
                // Negative codes stand in for an exit code: -1 not started, -2 no exit within 15
                // s, -3 exception.
                if (p == null) return (-1, "not started");
                string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                return p.WaitForExit(15_000) ? (p.ExitCode, o.Trim()) : (-2, "timeout");
            } catch (Exception ex) { return (-3, ex.Message); }
        }
    }
}
