/*
 * Keeps one serial line setting per connection id as a JSON dictionary on disk. Each read reloads
 * the whole file, and each change rewrites it under Gate. ChangeJournal.UndoAll calls Clear for
 * its "serial-override:" entries.
 */
using System.Text.Json;

namespace ZalmeVel.Service.Diag;

/// <summary>
/// The agent's LOCAL serial profile registry: connection Id -> the line config (baud/data/parity/stop)
/// to use on this machine. Persists to AgentPaths.BaseDir/serial-overrides.json.
/// </summary>
public static class LocalOverrides
{
    private static string PathFile => Path.Combine(AgentPaths.BaseDir, "serial-overrides.json");
    private static readonly object Gate = new();

    public sealed record SerialLine(int Baud, int DataBits, string Parity, string StopBits, int Step, bool Confirmed);

    /// <summary>Common rate/framing combos to step through.</summary>
    public static readonly (int baud, int db, string parity, string stop)[] Candidates =
    {
        (9600,8,"none","1"),(19200,8,"none","1"),(38400,8,"none","1"),(115200,8,"none","1"),(4800,8,"none","1"),
        (57600,8,"none","1"),(2400,8,"none","1"),(9600,7,"even","1"),(9600,7,"even","2"),(9600,7,"odd","1"),
        (19200,7,"even","1"),(1200,8,"none","1"),(9600,8,"none","2"),
    };

    public static Dictionary<long, SerialLine> All()
    {
        // A missing file and an unreadable file both give an empty dictionary, so a following Set
        // writes a file holding only its own entry.
        lock (Gate) try { return File.Exists(PathFile) ? JsonSerializer.Deserialize<Dictionary<long, SerialLine>>(File.ReadAllText(PathFile)) ?? new() : new(); } catch { return new(); }
    }

    public static SerialLine? For(long connId) => All().TryGetValue(connId, out var s) ? s : null;

    /// <summary>
    /// The nested All() takes Gate again on the same thread, which C# lock allows.
    /// </summary>
    public static void Set(long connId, SerialLine s) { lock (Gate) { var d = All(); d[connId] = s; Save(d); } }

    /// <summary>
    /// Saves only when the id was present, so clearing an unknown id leaves the file alone.
    /// </summary>
    public static void Clear(long connId) { lock (Gate) { var d = All(); if (d.Remove(connId)) Save(d); } }

    private static void Save(Dictionary<long, SerialLine> d)
    {
        // Writing a temp file and then moving it over the old one replaces the file in one step.
        // Write errors are swallowed.
        try { var tmp = PathFile + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(d)); File.Move(tmp, PathFile, overwrite: true); } catch { }
    }
}
