/*
 * Runs a program without a window and returns its exit code plus stdout followed by stderr, within
 * a timeout.
 */
using System.Diagnostics;

namespace ZalmeVel.Service.Diag;

public static class SysRun
{
    public static (int code, string output) Run(string exe, string args, int timeoutMs = 15000)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return (-1, "");
            // Both streams are drained concurrently before waiting, so a filled pipe cannot stall
            // the child.
            var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
            // -2 means timed out, with the process tree killed; -1 means start failure or
            // exception.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } return (-2, "timeout"); }
            return (p.ExitCode, o.Result + e.Result);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }
}
