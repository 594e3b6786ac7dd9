/*
 * Collects the agent's live status in one place: per-connection records, a capped log of recent
 * events, delivery counters and cloud, spool, settings and readiness state that other parts of the
 * service set. Counters change through the Note methods with Interlocked, while most other status
 * is plain properties written from outside. Pipeline condenses all of it into one object ordered
 * along a result's route from analyzer to cloud, with a single verdict word. Summary turns the
 * same data into plain-language lines that say what is wrong and what to do. Snapshot bundles the
 * settings, listeners, pipeline and newest events into one object for reading back.
 */
using System.Collections.Concurrent;

namespace ZalmeVel.Service.Tap;

/// <summary>
/// Live status of the agent. One per-connection record collects everything needed to answer,
/// in plain language, two questions: did we receive a QC result, and did it get through to
/// talvavio.com?
/// </summary>
public sealed class AgentDiagnostics
{
    /// <summary>
    /// Keyed by connection id; For creates entries and Remove drops them, and every aggregate below
    /// reads whatever entries exist at that moment.
    /// </summary>
    private readonly ConcurrentDictionary<long, ListenerDiag> _listeners = new();
    /// <summary>
    /// Recent events, oldest first; Event trims it to 40 and Snapshot shows the newest 25.
    /// </summary>
    private readonly ConcurrentQueue<DiagEvent> _events = new();
    /// <summary>Options the snapshot is read back with; ListenerDiag.ToDto already names its fields.</summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new();

    // ── Delivery accounting for this PC ──────────────────────────────────────
    public long SavedOnPc;
    /// <summary>
    /// These counters are public fields rather than properties so Interlocked can take them by ref;
    /// readers go through Interlocked.Read to get a whole 64-bit value.
    /// </summary>
    public long Uploaded;
    public long Stored;
    public long Duplicates;                 // server confirmed but already had them
    public long Rejected;
    public DateTimeOffset? LastSavedAt;     // last message written to this PC's outbox
    public DateTimeOffset? LastUploadedAt;  // last to reach talvavio.com's front door
    public DateTimeOffset? LastStoredAt;    // last to be stored in the cloud database
    /// <summary>
    /// Returns the existing record for the connection or creates one, and rewrites Name on every
    /// call so a renamed connection shows its new name without being recreated.
    /// </summary>
    public ListenerDiag For(long connId, string name)
    {
        var diag = _listeners.GetOrAdd(connId, static id => new ListenerDiag { ConnectionId = id });
        diag.Name = name;
        return diag;
    }
    public void Remove(long connId) => _listeners.TryRemove(connId, out _);
    /// <summary>
    /// Text longer than 400 characters is cut to its first 400; after each enqueue the oldest
    /// entries are dropped until at most 40 remain, so a burst of 45 events leaves the last 40.
    /// </summary>
    public void Event(string level, string text, long? connId = null)
    {
        _events.Enqueue(new DiagEvent(DateTimeOffset.Now, level, connId, text.Length > 400 ? text[..400] : text));
        while (_events.Count > 40 && _events.TryDequeue(out _)) { }
    }
    /// <summary>
    /// Set from outside; Verdict, Summary, Pipeline and Snapshot only read these.
    /// </summary>
    public int SpoolPending { get; set; }
    public int SpoolFailed { get; set; }
    public string? SpoolProblem { get; set; }
    public bool RunningOnCachedConfig { get; set; }
    public DateTimeOffset? LastHeartbeatOkAt { get; set; }
    public string? LastHeartbeatError { get; set; }

    /// <summary>
    /// When false, Verdict answers not_registered before anything else, and Summary leaves out the
    /// cloud link, readiness and delivery lines.
    /// </summary>
    public bool Registered { get; set; }
    /// <summary>
    /// Verdict for THIS PC.
    /// </summary>
    private string Verdict(ListenerDiag[] ls, long detected, DateTimeOffset? connected)
    {
        if (!Registered) return "not_registered";
        // The ready shortcut also needs no spool problem, no heartbeat error and at least one
        // listener, so Ready alone is not enough.
        if (SpoolProblem is null && LastHeartbeatError is null && Ready && ls.Length != 0) return "ready";
        if (ls.Length == 0) return "no_connection";
        if (connected is null) return "analyzer_not_connected";
        if (detected == 0) return "no_qc_detected";
        if (SpoolProblem is not null) return "cannot_save_on_pc";
        if (LastHeartbeatError is not null && SpoolPending > 0) return "offline_waiting";
        // Duplicates count as proof of receipt too, so only a PC that has never had anything
        // confirmed while messages wait lands here.
        if (Interlocked.Read(ref Stored) == 0 && Interlocked.Read(ref Duplicates) == 0 && SpoolPending > 0) return "waiting_for_receipt";
        return "ok";
    }

    // Backlog, by reason.
    public DateTimeOffset? OldestPendingAt { get; set; }
    /// <summary>
    /// RejectedCount is set from outside and drives Summary, unlike the Rejected field, which
    /// NoteDelivery accumulates; Pipeline reports both.
    /// </summary>
    public int QuarantineCount { get; set; }
    public int RejectedCount { get; set; }

    public DateTimeOffset? LastReconcileAt { get; set; }

    public long? ConfigVersion { get; set; }
    public DateTimeOffset? ConfigAppliedAt { get; set; }
    public bool ConfigSigned { get; set; }
    public string? ConfigProblem { get; set; }

    // ── Readiness ────────────────────────────────────────────────────────────
    // Both the heartbeat and an actual stored result have to agree before the agent calls
    // itself ready.
    public DateTimeOffset? VerifiedAt { get; set; }          // last contact with talvavio.com worked
    public DateTimeOffset? FirstQcStoredAt { get; set; }     // a real QC result reached the database
    /// <summary>
    /// Reset either timestamp to null and the agent stops calling itself ready.
    /// </summary>
    public bool Ready => VerifiedAt.HasValue && FirstQcStoredAt.HasValue;

    // ── Connection test ──────────────────────────────────────────────────────
    public string? PendingVerifyUid { get; set; }            // posted, waiting for talvavio.com
    public string? VerifyStoredUid { get; set; }             // it came back and it IS stored
    public string? VerifyRejectedUid { get; set; }           // talvavio.com refused it
    public DateTimeOffset? VerifyFailedAt { get; set; }
    public DateTimeOffset? VerifyStartedAt { get; set; }

    // ── Support ──────────────────────────────────────────────────────────────
    public object? SupportBundleInfo { get; set; }
    public int LastReconcileRequeued { get; set; }

    public void NoteSaved() { Interlocked.Increment(ref SavedOnPc); LastSavedAt = DateTimeOffset.Now; }
    public void NoteUploaded() { Interlocked.Increment(ref Uploaded); LastUploadedAt = DateTimeOffset.Now; }
    /// <summary>
    /// Stored and duplicate counts, and LastStoredAt, change only when at least one was confirmed.
    /// A call of (0, 0, 2) adds 2 to Rejected and leaves LastStoredAt untouched.
    /// </summary>
    public void NoteDelivery(int stored, int duplicate, int rejected)
    {
        if (stored + duplicate > 0) { Interlocked.Add(ref Stored, stored); Interlocked.Add(ref Duplicates, duplicate); LastStoredAt = DateTimeOffset.Now; }
        if (rejected > 0) Interlocked.Add(ref Rejected, rejected);
    }

    /// <summary>The chain together, in the order a result actually travels.</summary>
    public object Pipeline()
    {
        // One array copy is used for every aggregate below, so the verdict and the counts come
        // from the same set of listeners.
        var ls = _listeners.Values.ToArray();
        // Takes the latest connection time across listeners; with no listeners or none connected,
        // Max over the nullable sequence yields null.
        var connected = ls.Select(l => l.AnalyzerConnectedAt).Where(x => x.HasValue).Max();
        // The sum of QC results forwarded by all listeners; Verdict treats zero as no_qc_detected.
        var detected = ls.Sum(l => Interlocked.Read(ref l.QcForwarded));
        var lastMessage = LastAnalyzerMessageAt();

        return new
        {
            verdict      = Verdict(ls, detected, connected),
            // 1. the analyzer
            analyzerConnectedAt    = connected,
            qcDetected             = detected,
            lastMessageAt          = lastMessage,
            // 2. this PC
            onThisPc               = Interlocked.Read(ref SavedOnPc),
            onThisPcAt             = LastSavedAt,
            // 3. talvavio.com
            uploaded               = Interlocked.Read(ref Uploaded),
            uploadedAt             = LastUploadedAt,
            stored                 = Interlocked.Read(ref Stored),
            duplicates             = Interlocked.Read(ref Duplicates),
            storedAt               = LastStoredAt,
            rejected               = Interlocked.Read(ref Rejected),
            // still waiting / set aside from the cloud's point of view
            rejectedCount          = RejectedCount,
            pending                = SpoolPending,
            oldestPendingAt        = OldestPendingAt,
            quarantined            = QuarantineCount,
            mixedTabletsSplit      = ls.Sum(l => Interlocked.Read(ref l.MixedSplit)),
            lastReconcileAt        = LastReconcileAt,
            lastReconcileRequeued  = LastReconcileRequeued,
            readyAt                = VerifiedAt,
            firstQcStoredAt        = FirstQcStoredAt,
            ready                  = Ready,
            verifyPending          = PendingVerifyUid is not null,
            verifyStartedAt        = VerifyStartedAt,
        };
    }

    /// <summary>Human summary lines: what is wrong and what to do about it.</summary>
    public string[] Summary()
    {
        // Lines are added in reading order: registration, cloud link, each connection, cached
        // settings, readiness, delivery chain, backlog, problems, holds, then unmapped samples.
        var lines = new List<string>();

        lines.Add(Registered
            ? "Registered with talvavio.com: yes"
            : "NOT REGISTERED — open the Configurator and paste a registration code from talvavio.com (Auto QC → Setup / Connections → Generate token).");

        // Sorted by connection id so the per-connection lines appear in a stable order.
        var listeners = _listeners.Values.OrderBy(l => l.ConnectionId).ToArray();
        if (Registered)
            lines.Add(LastHeartbeatError is null
                ? $"Cloud link: OK (last contact {Ago(LastHeartbeatOkAt)})"
                : $"Cloud link: FAILING — {LastHeartbeatError} (last success {Ago(LastHeartbeatOkAt)}). Check internet / proxy on this PC.");
        // When not registered, an empty string is added here and filtered out at the end, so only
        // the registration line speaks.
        if (listeners.Length == 0)
            lines.Add(Registered
                ? "No analyzer connection is assigned to this agent. In talvavio.com → Auto QC → Setup / Connections, edit the connection, tick 'Run on agent' and set the port / COM port. It starts here within a minute."
                : "");

        foreach (var l in listeners)
        {
            var line = new System.Text.StringBuilder();
            line.Append($"[{l.Name}] {l.Mode} — {l.State}");
            if (l.Listen is not null) line.Append($" — this PC: {l.Listen}");
            if (l.AnalyzerPeer is not null) line.Append($" — analyzer: {l.AnalyzerPeer}");
            else line.Append(" — analyzer has NEVER connected: check the analyzer's LIS/host IP+port (or the serial cable/COM port)");
            if (l.Upstream is not null) line.Append($" — LIS {l.Upstream}: {l.UpstreamState}");

            var seen = Interlocked.Read(ref l.MessagesSeen);
            var qc   = Interlocked.Read(ref l.QcForwarded);
            var nonQc = Interlocked.Read(ref l.NonQcSkipped);
            line.Append($" — messages: {seen} total, {qc} QC sent to TalvaVio, {nonQc} patient/other kept in lab");
            if (l.LastMessageAt is not null) line.Append($" — last message {Ago(l.LastMessageAt)}");

            // The silent case: bytes arrive, nothing ever parses as a message.
            var bytes = Interlocked.Read(ref l.BytesFromAnalyzer);
            // Example: 512 bytes arrived and 0 messages were parsed, so this line points to
            // diagnostic capture instead of the QC rule hint below.
            if (bytes > 0 && seen == 0)
                line.Append($" — ** {bytes} bytes received but no HL7/ASTM message recognised: this analyzer may use a proprietary format. Set 'What leaves the lab' to Diagnostic capture; the raw bytes are saved in the agent's spool\\capture folder for support **");
            if (seen > 0 && qc == 0)
                line.Append(" — ** results arrive but none is recognised as QC: run a control, or check the QC rule for this connection on talvavio.com **");
            if (l.ChecksumErrors > 0) line.Append($" — {l.ChecksumErrors} frame(s) with a bad checksum were rejected (check the cable / baud rate / parity)");
            if (l.LastError is not null) line.Append($" — LAST ERROR: {l.LastError}");
            lines.Add(line.ToString());
        }

        if (RunningOnCachedConfig)
            lines.Add("talvavio.com could not be reached at start-up: running with the last saved connection settings. Results are kept on this PC and uploaded when the internet is back.");

        // Being registered is NOT the same as working — results can sit on this PC while talvavio.com
        // refuses or has not received them.
        if (Registered)
            lines.Add(Ready
                ? $"READY — connection tested ({VerifiedAt:dd MMM HH:mm}) and QC results are being stored on talvavio.com."
                : VerifiedAt is null
                    ? PendingVerifyUid is not null ? "Connection test running…" : "Not ready yet: the connection test has not passed (use \"Test connection\")."
                    : "Not ready yet: connection test passed, waiting for the first QC result from the analyzer to be stored.");

        if (Registered && listeners.Length > 0)
        {
            // Recomputed here rather than taken from Pipeline, which keeps Summary independent of
            // it.
            var detected = listeners.Sum(l => Interlocked.Read(ref l.QcForwarded));
            // The STORED figure adds duplicates to stored, so results the server already had still
            // count as delivered.
            lines.Add($"Delivery: analyzer connected {(listeners.Any(l => l.AnalyzerConnectedAt is not null) ? "yes" : "NO")} → QC detected {detected} → saved on this PC {Interlocked.Read(ref SavedOnPc)} (last {At(LastSavedAt)}) → uploaded {Interlocked.Read(ref Uploaded)} → STORED on talvavio.com {Interlocked.Read(ref Stored) + Interlocked.Read(ref Duplicates)} (last {At(LastStoredAt)})");
        }
        if (SpoolPending > 0) lines.Add($"{SpoolPending} QC message(s) waiting to be uploaded" +
            (OldestPendingAt is { } old ? $", oldest from {old:dd MMM HH:mm}" : "") + " (kept safely on disk until talvavio.com confirms it has stored them).");
        if (RejectedCount > 0) lines.Add($"{RejectedCount} message(s) were refused by talvavio.com and are set aside (listed on talvavio.com → Auto QC → Agents). Later messages are not held up by them.");
        if (QuarantineCount > 0) lines.Add($"{QuarantineCount} message(s) could not be separated from patient data or could not be read, so they were NOT sent. They stay on this PC for 14 days for support.");
        if (SpoolProblem is not null) lines.Add($"** STORAGE PROBLEM: {SpoolProblem} **");
        if (ConfigProblem is not null) lines.Add($"** SETTINGS: {ConfigProblem} **");
        if (LastIngestResult is not null) lines.Add($"Last upload to TalvaVio ({Ago(LastIngestAt)}): {LastIngestResult}");

        // Violations — shown because a violation decides whether patient results go out, and on a
        // machine nobody sits and watches that has to be visible on the PC itself.
        foreach (var h in Hold)
            lines.Add($"** QC REJECTED — hold patient results: {h.text} ({h.at}). Review it in TalvaVio → Violations & CAPA. **");

        foreach (var l in listeners)
        {
            // Candidates comes from the per-connection record; nothing is added for a connection
            // whose list is empty.
            var seen = l.Candidates();
            if (seen.Length > 0) lines.Add($"[{l.Name}] sample ids seen on several days but not recognised as QC: {string.Join(", ", seen.Select(x => x.sample_id))} — if these are your controls, map them in talvavio.com → Auto QC → Control Mapping.");
        }

        // Drops the empty placeholders, such as the one from the unregistered, no-listener case.
        return lines.Where(x => x != "").ToArray();
    }

    public string? LastIngestResult { get; set; }
    public DateTimeOffset? LastIngestAt { get; set; }

    /// <summary>
    /// Returns the newest LastMessageAt across all listeners, or null if none has seen a message.
    /// </summary>
    public DateTimeOffset? LastAnalyzerMessageAt()
    {
        DateTimeOffset? latest = null;
        foreach (var l in _listeners.Values)
            if (l.LastMessageAt is { } t && (latest is null || t > latest)) latest = t;
        return latest;
    }

    /// <summary>
    /// Reads status fields one by one at call time and calls Pipeline, which takes its own copy of
    /// the listeners; events are reversed so the newest comes first.
    /// </summary>
    public object Snapshot() => new
    {
        at            = DateTimeOffset.Now,
        machine       = Environment.MachineName,
        registered    = Registered,
        lastHeartbeatOkAt = LastHeartbeatOkAt,
        lastHeartbeatError = LastHeartbeatError,
        spoolPending  = SpoolPending,
        spoolFailed   = SpoolFailed,
        spoolProblem  = SpoolProblem,
        runningOnCachedConfig = RunningOnCachedConfig,
        lastIngestResult = LastIngestResult,
        lastIngestAt  = LastIngestAt,
        listeners     = _listeners.Values.OrderBy(l => l.ConnectionId).Select(l => l.ToDto()).ToArray(),
        pipeline      = Pipeline(),
        baseline      = new { version = ConfigVersion, appliedAt = ConfigAppliedAt, signed = ConfigSigned, problem = ConfigProblem },
        support       = SupportBundleInfo,
        events        = _events.ToArray().Reverse().Take(25).ToArray(),
        update        = UpdateInfo,
        hold          = Hold
    };

    public object? UpdateInfo { get; set; }

    /// <summary>Violations brought back by talvavio.com (rejected QC = results held for review).</summary>
    public ZalmeVel.Service.Cloud.QcHold[] Hold { get; set; } = Array.Empty<ZalmeVel.Service.Cloud.QcHold>();

    /// <summary>
    /// Whole seconds, truncated: a result 90.7 seconds old reads "90 s ago".
    /// </summary>
    internal static string Ago(DateTimeOffset? t) => t is null ? "never" : $"{(int)(DateTimeOffset.Now - t.Value).TotalSeconds} s ago";
    /// <summary>
    /// The month abbreviation follows the current culture; null prints a dash.
    /// </summary>
    internal static string At(DateTimeOffset? t) => t is null ? "—" : t.Value.ToString("dd MMM HH:mm");
}

/// <summary>
/// The lower-case positional names become the property names of each entry in Snapshot's events
/// list.
/// </summary>
public sealed record DiagEvent(DateTimeOffset at, string level, long? connection_id, string text);
