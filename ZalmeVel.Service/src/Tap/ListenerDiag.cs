using System.Collections.Concurrent;
using ZalmeVel.Service.Profiles;

namespace ZalmeVel.Service.Tap;

/// <summary>
/// Live state of one connection, as AgentDiagnostics.For hands it out. The counters are public
/// fields because the workers bump them with Interlocked.
/// </summary>
public sealed class ListenerDiag
{
    public long ConnectionId { get; set; }
    public string Name { get; set; } = "";
    public string? Mode { get; set; }
    public string? State { get; set; }
    public string? Listen { get; set; }
    public string? AnalyzerPeer { get; set; }
    public DateTimeOffset? AnalyzerConnectedAt { get; set; }
    public string? Upstream { get; set; }
    public string? UpstreamState { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? LastErrorAt { get; private set; }
    public DateTimeOffset? LastMessageAt { get; set; }
    public string? FramingSeen { get; set; }
    public string? Sender { get; private set; }
    public string? LastNote { get; private set; }

    public long MessagesSeen;
    public long QcForwarded;
    public long NonQcSkipped;
    public long Quarantined;
    public long MixedSplit;
    public long BytesFromAnalyzer;
    public long BytesFromLis;
    // Bytes that can't be part of ASTM/HL7 text against those that can: a high share of noise
    // means the serial line settings (baud, parity) are wrong.
    public long NoiseBytes;
    public long CleanBytes;
    public int ChecksumErrors { get; set; }
    public int Retransmits { get; set; }

    public double NoiseRatio
    {
        get
        {
            long noise = Interlocked.Read(ref NoiseBytes), all = noise + Interlocked.Read(ref CleanBytes);
            return all == 0 ? 0 : (double)noise / all;
        }
    }

    public void Error(string text) { LastError = text; LastErrorAt = DateTimeOffset.Now; }

    public void NoteOther(string text) => LastNote = text;

    public void NoteSender(string protocol, string msg)
    {
        if (AnalyzerProfiles.SenderOf(protocol, msg) is { Length: > 0 } s) Sender = s;
    }

    public void NoteBytes(ReadOnlySpan<byte> data)
    {
        int clean = 0;
        foreach (var b in data)
            if (b is >= 0x20 and < 0x7F || CaptureRing.IsControl(b) || b == '\t') clean++;
        Interlocked.Add(ref CleanBytes, clean);
        Interlocked.Add(ref NoiseBytes, data.Length - clean);
    }

    // Sample ids kept local as non-QC, with the days each was seen on. A control run every day
    // under a sample id the QC rule misses shows up here; a patient sample id does not recur.
    private readonly ConcurrentDictionary<string, HashSet<DateOnly>> _nonQcDays = new();
    private const int MaxTrackedIds = 2000;

    public void NoteNonQcIds(string[]? ids)
    {
        if (ids is null) return;
        var today = DateOnly.FromDateTime(DateTime.Now);
        foreach (var id in ids.Where(i => !string.IsNullOrWhiteSpace(i)))
        {
            if (!_nonQcDays.ContainsKey(id) && _nonQcDays.Count >= MaxTrackedIds) continue;
            var days = _nonQcDays.GetOrAdd(id, _ => new HashSet<DateOnly>());
            lock (days) days.Add(today);
        }
    }

    public sealed record Candidate(string sample_id, int days, DateOnly last_seen);

    /// <summary>Sample ids seen on three or more days without being recognised as QC.</summary>
    public Candidate[] Candidates() => _nonQcDays
        .Select(kv => { lock (kv.Value) return new Candidate(kv.Key, kv.Value.Count, kv.Value.Max()); })
        .Where(c => c.days >= 3)
        .OrderByDescending(c => c.days).ThenBy(c => c.sample_id, StringComparer.Ordinal)
        .ToArray();

    /// <summary>The snake_case names are the ones status.json readers and DiagnosticsWorker use.</summary>
    public object ToDto() => new
    {
        connection_id = ConnectionId,
        name = Name,
        mode = Mode,
        state = State,
        listen = Listen,
        analyzer_peer = AnalyzerPeer,
        analyzer_connected_at = AnalyzerConnectedAt,
        sender = Sender,
        upstream = Upstream,
        upstream_state = UpstreamState,
        last_error = LastError,
        last_error_at = LastErrorAt,
        last_message_at = LastMessageAt,
        last_note = LastNote,
        framing_seen = FramingSeen,
        messages_seen = Interlocked.Read(ref MessagesSeen),
        qc_forwarded = Interlocked.Read(ref QcForwarded),
        non_qc_skipped = Interlocked.Read(ref NonQcSkipped),
        quarantined = Interlocked.Read(ref Quarantined),
        mixed_split = Interlocked.Read(ref MixedSplit),
        bytes_from_analyzer = Interlocked.Read(ref BytesFromAnalyzer),
        bytes_from_lis = Interlocked.Read(ref BytesFromLis),
        noise_ratio = Math.Round(NoiseRatio, 3),
        checksum_errors = ChecksumErrors,
        retransmits = Retransmits,
        qc_candidates = Candidates(),
    };
}
