/*
 * Locks down the agent's machine-wide data folders on Windows and tidies up files left by older
 * layouts. Apply first locks the base, public and secure folders with Protect, then runs Migrate.
 * Protect replaces each folder's own rights and makes everything below it inherit those rights
 * again. Migrate moves legacy files into their new places and deletes leftover folders and flag
 * files. Failures are swallowed or reported through LastProblem, so Apply never throws.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
namespace ZalmeVel.Service.Security;

/// <summary>
/// Locks the machine-wide data folder: SYSTEM and administrators get full control, ordinary users
/// may only pass through the base folder, read the public folder and not see the secure folder at all.
/// Files left behind by older versions are moved into place.
/// </summary>
public static class FolderGuard
{
    /// <summary>
    /// Cleared by each Apply run that passes its early return. It then holds the first entry that
    /// could not be reset, unless an exception stops the run, in which case that exception's
    /// message replaces it.
    /// </summary>
    public static string? LastProblem { get; private set; }

    public static void Apply()
    {
        // When this returns early, no rights are changed and LastProblem keeps its previous value.
        if (!OperatingSystem.IsWindows() || !AgentPaths.MachineMode || AgentPaths.OverrideBaseDir != null) return;
        try
        {
            // Cleared first, so an entry whose rights could not be reset in a pass below stays
            // reported.
            LastProblem = null;
            // The folders are locked before Migrate runs, so files it copies in are created under
            // folders that already carry the new rules.
            Protect(new DirectoryInfo(AgentPaths.BaseDir),   Users.TraverseOnly);
            Protect(new DirectoryInfo(AgentPaths.PublicDir), Users.Read);
            Protect(new DirectoryInfo(AgentPaths.SecureDir), Users.None);
            Migrate();
        }
        catch (Exception ex) { LastProblem = "could not lock the data folder: " + ex.Message; }
    }

    [SupportedOSPlatform("windows")]
    private static void Protect(DirectoryInfo dir, Users access)
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var users  = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

        var sec = new DirectorySecurity();
        // The true argument stops inheritance from the parent folder, and the false argument drops
        // the inherited entries instead of keeping copies. Only the rules added below then apply.
        sec.SetAccessRuleProtection(true, false);
        sec.SetOwner(system);
        sec.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        sec.AddAccessRule(new FileSystemAccessRule(admins, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        // With Read, ReadAndExecute flows down to every child. With TraverseOnly, users may list,
        // traverse and read attributes on this folder alone, because InheritanceFlags.None passes
        // nothing below. With None, no rule is added for users.
        if (access == Users.Read)
            sec.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        else if (access == Users.TraverseOnly)
            sec.AddAccessRule(new FileSystemAccessRule(users,
                FileSystemRights.ListDirectory | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes,
                InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
        dir.SetAccessControl(sec);

        // everything below inherits from the folder again (the public/secure folders get their own pass)
        foreach (var entry in dir.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            // In the base pass, anything under the public or secure folder is skipped, so their
            // protected rules are not overwritten. The prefix match ignores case, like Windows
            // paths.
            if (access == Users.TraverseOnly &&
                (entry.FullName.StartsWith(AgentPaths.PublicDir, StringComparison.OrdinalIgnoreCase) ||
                 entry.FullName.StartsWith(AgentPaths.SecureDir, StringComparison.OrdinalIgnoreCase)))
                continue;
            try
            {
                // Each entry gets SYSTEM as its owner and inheritance switched on, so it takes its
                // rights from the folder locked above.
                if (entry is DirectoryInfo sub)
                {
                    var ds = new DirectorySecurity();
                    ds.SetOwner(system);
                    ds.SetAccessRuleProtection(false, false);
                    sub.SetAccessControl(ds);
                }
                else if (entry is FileInfo file)
                {
                    var fs = new FileSecurity();
                    fs.SetOwner(system);
                    fs.SetAccessRuleProtection(false, false);
                    file.SetAccessControl(fs);
                }
            }
            catch (Exception ex) { LastProblem ??= $"could not reset the rights of {entry.FullName}: {ex.Message}"; }
        }
    }

    private static void Migrate()
    {
        MoveOnce(AgentPaths.LegacyToken, AgentPaths.Token);
        MoveOnce(AgentPaths.LegacyEndpoint, AgentPaths.Endpoint);
        MoveOnce(AgentPaths.LegacyClientPfx, AgentPaths.ClientPfx);
        MoveOnce(AgentPaths.LegacyClientPfx + ".pwd", AgentPaths.ClientPfx + ".pwd");
        MoveOnce(Path.Combine(AgentPaths.BaseDir, "status.json"), AgentPaths.Status);
        try
        {
            var oldLogs = Path.Combine(AgentPaths.BaseDir, "logs");
            if (Directory.Exists(oldLogs))
            {
                foreach (var f in Directory.GetFiles(oldLogs))
                    MoveOnce(f, Path.Combine(AgentPaths.Logs, Path.GetFileName(f)));
                // This delete is not recursive, and GetFiles moved only top-level files. A
                // leftover subfolder makes it throw, and the catch leaves the folder in place.
                Directory.Delete(oldLogs, false);
            }
        }
        catch { }
        try
        {
            var oldUpdates = Path.Combine(AgentPaths.BaseDir, "updates");
            // The old updates folder is removed with all its contents, and nothing in it is moved.
            if (Directory.Exists(oldUpdates)) Directory.Delete(oldUpdates, true);
        }
        catch { }
        // Leftover flag files in the base folder are deleted, not moved.
        foreach (var flag in new[] { "update-now.flag", "diag-request.flag", "undo-request.flag" })
        {
            try { File.Delete(Path.Combine(AgentPaths.BaseDir, flag)); } catch { }
        }
    }

    /// <summary>Moves a file unless the target already exists; the old copy is removed either way.</summary>
    internal static void MoveOnce(string from, string to)
    {
        try
        {
            if (File.Exists(from))
            {
                // If both files exist, nothing is copied and from is deleted, so the file already
                // at the new location wins. If Copy throws, Delete is skipped and the old file
                // stays for the next run.
                if (!File.Exists(to)) File.Copy(from, to);
                File.Delete(from);
            }
        }
        catch { }
    }

    /// <summary>
    /// Selects which rule, if any, Protect grants the built-in Users group.
    /// </summary>
    private enum Users { None = 0, TraverseOnly = 1, Read = 2 }
}
