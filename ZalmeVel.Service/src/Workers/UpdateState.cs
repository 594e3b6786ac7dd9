using System.Text.Json;

namespace ZalmeVel.Service.Workers;

/// <summary>The last update the server offered (null = none / not steered).</summary>
public sealed record UpdateOffer(string version, string url, string sha256, bool now, string window_start,
                                  string window_end, string notes, string channel)
{
    /// <summary>
    /// Null means the offer did not say either way; only true or false are explicit.
    /// </summary>
    public bool? signed { get; init; }
}

/// <summary>Per-version caches so a bad/expired build doesn't re-download every hour.
///   updates/state.json: { "2.0.23": { "ready": true,  "file": "...\\ZalmeVel-… .exe" },
///                         "2.0.24": { "ready": false, "failed_at": "…", "error": "…" } }
///   Keyed by version, so a rejected build is remembered and retried only after the back-off.</summary>
public sealed class UpdateState
{
    public UpdateOffer? Offered { get; set; }
    public string? Phase { get; set; }
    public string? LastError { get; set; }
    public string? LastResult { get; set; }

    private readonly string _file = Path.Combine(AgentPaths.Updates, "state.json");
    private Dictionary<string, Rec> _recs = new();

    public sealed record Rec(bool ready, string? file, DateTimeOffset? failed_at, string? error); // file null when ready==false

    /// <summary>
    /// A missing, unreadable or malformed state.json leaves the cache empty, so every version
    /// counts as neither ready nor recently failed.
    /// </summary>
    public UpdateState() { try { if (File.Exists(_file))
        _recs = JsonSerializer.Deserialize<Dictionary<string, Rec>>(File.ReadAllText(_file)) ?? new(); } catch { } }
    /// <summary>
    /// Write errors are swallowed: the in-memory records still apply for this run but are lost on
    /// restart.
    /// </summary>
    private void Save() { try { Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(_recs)); } catch { } }

    /// <summary>
    /// Ready also needs the file to still exist on disk, so a deleted download is treated as not
    /// ready without touching the record.
    /// </summary>
    public bool Ready(string v) => _recs.TryGetValue(v, out var r) && r.ready && r.file is not null && File.Exists(r.file);
    /// <summary>
    /// A failure blocks retry for 20 hours: one failed at 09:00 is skipped until 05:00 the next
    /// day.
    /// </summary>
    public bool FailedRecently(string v) =>
        _recs.TryGetValue(v, out var r) && r.failed_at.HasValue && DateTimeOffset.Now - r.failed_at.Value < TimeSpan.FromHours(20);

    public void MarkReady(string v, string file) { _recs[v] = new Rec(true, file, null, null); Save(); }
    /// <summary>
    /// Replacing the record drops any earlier ready file for that version.
    /// </summary>
    public void MarkFailed(string v, string why) { _recs[v] = new Rec(false, null, DateTimeOffset.Now, why); Save(); LastError = why; }

    public object Snapshot() => new { offered = Offered?.version, phase = Phase, error = LastError, result = LastResult };
}
