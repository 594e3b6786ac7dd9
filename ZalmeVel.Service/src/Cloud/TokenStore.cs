using System.Security.Cryptography;
using System.Text;

namespace ZalmeVel.Service.Cloud;

public sealed class TokenStore
{
    private readonly string _path;
    public TokenStore() => _path = AgentPaths.Token;

    // Service runs as LocalSystem (machine-mode) — protection MUST be LocalMachine so a
    // token saved here can still be decrypted by both an interactive user's tray app and
    // the service itself. Outside machine mode the token is protected per user.
    private static DataProtectionScope Scope =>
        AgentPaths.MachineMode ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;

    public string? Read()
    {
        var p = ReadFile(_path);
        if (p is not null) return p;

        // Machine-mode token is missing → check the legacy per-user token.bin and,
        // if found, re-write it to the machine path.
        if (!AgentPaths.MachineMode) return null;

        var legacy = Path.Combine(AgentPaths.LegacyUserDir, "token.bin");
        // When the machine path is the legacy path there is nothing to migrate, and re-reading the
        // same file would only repeat the miss.
        if (string.Equals(legacy, _path, StringComparison.OrdinalIgnoreCase)) return null;

        var legacyTok = ReadFile(legacy);
        if (legacyTok is null) return null;
        // A failed migration write is swallowed, so the legacy token is still returned and the
        // next read tries to migrate again.
        try { Write(legacyTok); } catch { }
        return legacyTok;
    }

    private static string? ReadFile(string path)
    {
        if (!File.Exists(path)) return null;
        byte[] sealedBlob;
        try { sealedBlob = File.ReadAllBytes(path); } catch { return null; }

        // Off Windows there is no DPAPI, so the file holds the token as plain UTF-8 and Write
        // stores it the same way.
        if (!OperatingSystem.IsWindows())
            return Encoding.UTF8.GetString(sealedBlob);

        // Try LocalMachine first, then CurrentUser as a fallback. Reading either scope is
        // necessary because the token may have been written in machine mode or per user.
        foreach (var scope in new[] { DataProtectionScope.LocalMachine, DataProtectionScope.CurrentUser })
        {
            try
            {
                var plain = ProtectedData.Unprotect(sealedBlob, null, scope);
                var s = Encoding.UTF8.GetString(plain);
                // A blob that decrypts to blank or whitespace counts as no token, and the loop
                // moves to the next scope.
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
            catch { /* wrong scope, try the next */ }
        }
        return null;
    }

    /// <summary>
    /// Called once during service startup. If the token on disk can't be decrypted
    /// under the current scope (written by tray as CurrentUser in earlier versions),
    /// re-encrypt under the current scope so subsequent reads succeed. Idempotent.
    /// </summary>
    public void NormalizeForService()
    {
        // Only Windows in machine mode can have a per-user token that needs re-protecting under
        // LocalMachine.
        if (!OperatingSystem.IsWindows() || !AgentPaths.MachineMode) return;
        try
        {
            // Read may already have written the migrated legacy token, so this write can repeat it
            // with the same result.
            var clear = Read();                       // reads under either scope
            if (clear is not null) Write(clear);      // re-writes under LocalMachine
        }
        catch { /* leave alone; Read will return null and the service behaves the same */ }
    }

    /// <summary>
    /// Overwrites the file whole; an empty token is stored but reads back as null.
    /// </summary>
    public void Write(string token)
    {
        var bytes = Encoding.UTF8.GetBytes(token);
        if (OperatingSystem.IsWindows())
        {
            var sealedBlob = ProtectedData.Protect(bytes, null, Scope);
            File.WriteAllBytes(_path, sealedBlob);
        }
        else
        {
            File.WriteAllBytes(_path, bytes);
        }
    }
}
