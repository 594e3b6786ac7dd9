namespace ZalmeVel.Service;

/// <summary>Shared data-dir resolution. Persistent state (outbox DB, identity token, endpoint,
/// client.pfx) lives in a stable per-machine dir.
/// Per-machine install keeps data at
/// <c>%ProgramData%\ZalmeVel</c>;
/// MSIX and non-Windows runs keep
/// <c>%LOCALAPPDATA%\ZalmeVel</c>. Override with ZALMEVEL_DIR.</summary>
public static class AgentPaths
{
    /// <summary>Data-dir override (env ZALMEVEL_DIR).</summary>
    public static string? OverrideBaseDir { get; set; }
        = Environment.GetEnvironmentVariable("ZALMEVEL_DIR");

    /// <summary>True on Windows unless the process runs from an MSIX/WindowsApps location.</summary>
    public static bool MachineMode
    {
        get
        {
            // Off Windows the data directory is always per-user.
            if (!OperatingSystem.IsWindows()) return false;
            // A null ProcessPath counts as not under WindowsApps, so it falls into machine mode.
            return (Environment.ProcessPath ?? "").IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) < 0;
        }
    }

    /// <summary>Stable data dir. Machine mode:
    /// <c>%ProgramData%\ZalmeVel</c>. Otherwise:
    /// <c>%LOCALAPPDATA%\ZalmeVel</c>. Override:
    /// ZALMEVEL_DIR.</summary>
    public static string BaseDir
    {
        get
        {
            // A whitespace-only override is ignored and the default root is used instead.
            var d = OverrideBaseDir;
            if (string.IsNullOrWhiteSpace(d))
            {
                // Machine mode pins data to the per-machine ProgramData root;
                // MSIX/non-Windows keep on %LOCALAPPDATA%.
                var root = MachineMode
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                d = Path.Combine(root, "ZalmeVel");
            }
            // Every read creates the directory, so callers may write into it immediately; this can
            // throw if the root is not writable.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>
    /// Builds BaseDir/part1/part2... and creates it, so Sub("public","logs") always returns an
    /// existing directory.
    /// </summary>
    private static string Sub(params string[] parts)
    { var p = Path.Combine(new[] { BaseDir }.Concat(parts).ToArray()); Directory.CreateDirectory(p); return p; }

    /// <summary>Per-user data dir, used as a read-only fallback for migration.</summary>
    public static string LegacyUserDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalmeVel");

    // Secret files go under secure/, non-secret status and logs under public/.
    public static string SecureDir => Sub("secure");
    public static string PublicDir => Sub("public");

    // Persistent, non-secret files
    public static string Logs => Sub("public","logs");
    /// <summary>
    /// Db, Token, Endpoint, Status and ClientPfx return file paths only; their parent directory
    /// exists, the file itself may not.
    /// </summary>
    public static string Db => Path.Combine(BaseDir, "outbox.db");

    // Secrets live under secure/; legacy copies sit in the data-dir root.
    public static string Token => Path.Combine(SecureDir, "token.bin");
    /// <summary>
    /// The Legacy paths sit directly in BaseDir, next to the outbox database, rather than under
    /// secure/.
    /// </summary>
    public static string LegacyToken => Path.Combine(BaseDir, "token.bin");          // data-dir root
    public static string Endpoint => Path.Combine(SecureDir, "endpoint.txt");
    public static string LegacyEndpoint => Path.Combine(BaseDir, "endpoint.txt");   // data-dir root
    public static string Status => Path.Combine(PublicDir, "status.json");
    public static string ClientPfx => Path.Combine(SecureDir, "client.pfx");
    public static string LegacyClientPfx => Path.Combine(BaseDir, "client.pfx");   // data-dir root
    public static string Updates => Sub("secure","updates");
    /// <summary>Quarantined builds, kept outside public/.</summary>
    public static string Quarantine => Sub("secure","quarantine");

    /// <summary>Rejected payloads spool dir.</summary>
    public static string Rejected => Sub("spool", "rejected");
}
