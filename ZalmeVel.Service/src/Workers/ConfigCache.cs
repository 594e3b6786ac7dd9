using System.Security.Cryptography;
using ZalmeVel.Service.Cloud;

namespace ZalmeVel.Service.Workers;

/// <summary>
/// Last-known-good copy of the heartbeat's connections block, on disk next to the agent DB.
/// Without it a clinic PC whose firewall blocks talvavio.com comes up with zero
/// connections and the analyzer listeners never start at all: the one place the product requires zero
/// network dependency is also the one place it would be dead on a restart.
/// DPAPI-protected where applicable (it holds LIS passwords).
/// </summary>
internal static class ConfigCache
{
    private static string PathFile => System.IO.Path.Combine(AgentPaths.BaseDir, "connections.cache");

    /// <summary>
    /// Writes to a temp file and then renames over the old one, so a crash partway through leaves
    /// the previous cache whole rather than a truncated file.
    /// </summary>
    public static void Save(IEnumerable<AgentConnection> conns)
    {
        try
        {
            var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(conns.ToArray());
            // The DPAPI scope follows the install mode: LocalMachine lets any account on this PC
            // decrypt, CurrentUser only the writing user. Off Windows the JSON is stored
            // unencrypted.
            var data = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(json, null, AgentPaths.MachineMode
                    ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser)
                : json;
            var tmp = PathFile + ".tmp";
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, PathFile, overwrite: true);
        }
        catch { /* a failed cache write must never disturb the live config */ }
    }

    /// <summary>
    /// Returns null for a missing, undecryptable or unparseable file, so callers have a single "no
    /// cache" case to handle.
    /// </summary>
    public static List<AgentConnection>? Load()
    {
        try
        {
            if (!File.Exists(PathFile)) return null;
            var raw = File.ReadAllBytes(PathFile);
            byte[]? json = raw;
            if (OperatingSystem.IsWindows())
            {
                json = null;
                // written as LocalMachine by a Program Files install when it served, CurrentUser
                // by a per-user daemon when it didn't: try both rather than guessing from the
                // current mode.
                foreach (var scope in new[] { DataProtectionScope.LocalMachine, DataProtectionScope.CurrentUser })
                {
                    // The first scope that decrypts wins; a scope that fails simply moves on to
                    // the next.
                    try { json = ProtectedData.Unprotect(raw, null, scope); break; }
                    catch { }
                }
                // Neither scope decrypted, so the raw bytes are never parsed as JSON.
                if (json is null) return null;
            }
            return System.Text.Json.JsonSerializer.Deserialize<List<AgentConnection>>(json);
        }
        catch
        {
            return null;   // corrupt or different user: behave exactly as if there were no cache
        }
    }
}
