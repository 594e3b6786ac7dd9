using System.Text.Json;

namespace ZalmeVel.Service.Diag;

/// <summary>
/// Record of changes made to the host, so they can all be rolled back. Lives in
/// AgentPaths.BaseDir/changes.json; "undo" runs the stored reversal command. (Serial-line overrides are
/// rolled back via LocalOverrides.Clear, not a command, since they're agent-local.)
/// </summary>
public static class ChangeJournal
{
    private static string PathFile => Path.Combine(AgentPaths.BaseDir, "changes.json");

    private static readonly object Gate = new();

    public sealed record Entry(DateTimeOffset At, string Key, string What, string UndoExe, string UndoArgs, bool Undone = false);

    public static List<Entry> All()
    {
        // A missing, unreadable or malformed file reads as an empty journal.
        lock (Gate)
            try { return Read(); }
            catch { return new List<Entry>(); }
    }

    /// <summary>The journal as stored; a missing file is empty, an unreadable one throws.</summary>
    private static List<Entry> Read() =>
        File.Exists(PathFile) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(PathFile)) ?? new() : new();

    /// <summary>
    /// The whole read-modify-write holds Gate. Unlike All(), a journal that is there but cannot be
    /// read is left whole, not replaced by one holding only the new entry.
    /// </summary>
    public static void Add(string key, string what, string undoExe = "", string undoArgs = "")
    {
        lock (Gate)
        {
            List<Entry> l;
            try { l = Read(); }
            catch { return; }
            l.Add(new Entry(DateTimeOffset.Now, key, what, undoExe, undoArgs)); Save(l);
        }
    }

    public static bool Has(string key) { foreach (var e in All()) if (e.Key == key && !e.Undone) return true; return false; }

    /// <summary>Reverse everything recorded (most recent first) by running each stored undo command, and mark
    /// the entries as undone. Returns how many changes were reversed.</summary>
    public static int UndoAll()
    {
        lock (Gate)
        {
            var l = All();
            var reversed = 0;
            // Walks newest to oldest so later changes are reversed before the ones they built on.
            for (var i = l.Count - 1; i >= 0; i--)
            {
                var e = l[i];
                if (e.Undone) continue;                                   // already rolled back — don't double-run
                // The key must be "serial-override:<id>" with a numeric id, or long.Parse throws
                // and the journal is never saved.
                if (e.Key.StartsWith("serial-override:"))                 // local-only override → drop it from the agent
                    LocalOverrides.Clear(long.Parse(e.Key.Split(':')[1]));
                else if (!string.IsNullOrEmpty(e.UndoExe))
                    SysRun.Run(e.UndoExe, e.UndoArgs ?? "", 15000);
                // Marked undone even when there was no undo command or it failed, so a later
                // UndoAll never retries it.
                l[i] = e with { Undone = true }; reversed++;              // keep the entry, mark it reversed
            }
            Save(l);
            return reversed;
        }
    }

    private static void Save(List<Entry> l)
    {
        // Only the newest 200 entries are kept; older ones are dropped on the next save. Writing a
        // temp file then moving it means a crash leaves the old file whole. Write errors are
        // swallowed, so the change is lost.
        try { var tmp = PathFile + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(l.TakeLast(200), new JsonSerializerOptions { WriteIndented = true })); File.Move(tmp, PathFile, overwrite: true); }
        catch { }
    }
}
