using System.Text.Json;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Control;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Service.Diag;

/// <summary>
/// One-shot requests from the cloud or from the lab PC.
/// Also: 60 s after the first successful registration, and then every 6 h.
/// One run at a time; the LAST report stays local, regardless of the upload.
/// </summary>
public sealed class DiagRequests
{
    /// <summary>
    /// Guards _pending so Request and Take never interleave; a later Request before Take overwrites
    /// the earlier id, so only the newest request gets answered.
    /// </summary>
    private readonly object _gate = new();
    private long? _pending;
    public void Request(long id) { lock (_gate) _pending = id; }
    /// <summary>
    /// Take clears the slot, so each request triggers at most one run.
    /// </summary>
    public long? Take() { lock (_gate) { var p = _pending; _pending = null; return p; } }
}

public sealed class DiagnosticsWorker : BackgroundService
{
    private readonly DiagnosticsRunner _runner;
    private readonly DiagRequests _req;
    private readonly TalvaVioApiClient _api;
    private readonly AgentDiagnostics _diag;
    private readonly TokenStore _tokens;
    private readonly ILogger<DiagnosticsWorker> _log;

    public static string ReportPath => Path.Combine(AgentPaths.PublicDir, "diagnostics.json");
    private static string FirstDone => Path.Combine(AgentPaths.BaseDir, "diag-first.done");

    public DiagnosticsWorker(DiagnosticsRunner runner, DiagRequests req, TalvaVioApiClient api,
        AgentDiagnostics diag, TokenStore tokens, ILogger<DiagnosticsWorker> log)
    { _runner = runner; _req = req; _api = api; _diag = diag; _tokens = tokens; _log = log; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Start time gates first_run (60 s), periodic (3 min) and problem (2 min) runs so startup
        // noise does not trigger a pass.
        var started = DateTimeOffset.Now;
        var lastRun = DateTimeOffset.MinValue;
        var lastProblemRun = DateTimeOffset.MinValue;   // cooldown for "problem" runs
        var lastProblemSig = "";                        // rising-edge: run only when the signature changes
        var lastLinks = "";                             // rising-edge: analyser/port pairs found locally
        var lastDiscovery = DateTimeOffset.MinValue;    // the new-analyser discovery probe is rate-limited
        // Only the latest failed report is kept; a newer run replaces it, so older unsent reports
        // are dropped.
        Dictionary<string, object?>? unsent = null;         // report that failed to upload — we'll try again
        long? unsentReq = null;
        var firstRunDone = false;                       // also kept here, for a marker that cannot be written

        while (!ct.IsCancellationRequested)
        {
            // Cancellation during the delay ends the loop instead of throwing out of ExecuteAsync.
            try { await Task.Delay(TimeSpan.FromSeconds(10), ct); } catch { break; }
            try
            {
                // Undo finishes before diagnostics, so the report shows the after-state.
                if (ControlSignals.TakeUndo())
                {
                    var undone = ChangeJournal.UndoAll();
                    _diag.Event("info", $"Undid {undone} automatic change(s) on request");
                }

                // The trigger checks are an else-if chain, so their order is the priority: remote,
                // lab_pc, first_run, periodic, discovered, problem.
                string? trigger = null;
                var reqId = _req.Take();
                if (reqId is not null) trigger = "remote";
                else if (ControlSignals.TakeDiagnostics()) trigger = "lab_pc";
                else if (!firstRunDone && !File.Exists(FirstDone) && !string.IsNullOrEmpty(_tokens.Read())
                         && DateTimeOffset.Now - started > TimeSpan.FromSeconds(60)) trigger = "first_run";
                else if (DateTimeOffset.Now - lastRun > TimeSpan.FromHours(6)
                         && DateTimeOffset.Now - started > TimeSpan.FromMinutes(3)) trigger = "periodic";
                else if (OperatingSystem.IsWindows() && DateTimeOffset.Now - lastDiscovery > TimeSpan.FromSeconds(60)
                         && WaitingForAnalyzer())
                {
                    // Read-only probe: catch analyser links appearing while the agent is online and run a
                    // single diagnostics pass for them. At most once every 60 s, and only while a listener is waiting.
                    lastDiscovery = DateTimeOffset.Now;
                    var rows = NetScan.TcpTable();
                    var localIps = NetScan.LocalIps().Select(i => i.Ip).ToHashSet();
                    var selfPid = Environment.ProcessId;
                    // our own ports, so our sockets are not taken for analyser links
                    var ownPorts = rows.Where(r => r.Pid == selfPid).Select(r => r.Local.Port).ToHashSet();
                    // Sorted so the same set of links always yields the same signature and the
                    // rising-edge compare is stable.
                    var sig = string.Join("|",
                        NetScan.FindLisLinks(rows, NetScan.ProcessName, localIps, ownPorts)
                            .Select(l => l.AnalyzerIp + ":" + l.LocalPort + ":" + l.AnalyzerPort).OrderBy(x => x));
                    // An empty set never triggers, and lastLinks is not reset when links vanish,
                    // so the same set reappearing does not re-run.
                    if (sig != "" && sig != lastLinks) { lastLinks = sig; trigger = "discovered"; }
                }
                else
                {
                    // sticky-degrade check — rising edge only: a run per worsening, not per heartbeat
                    var sick = ProblemSignature();
                    // Both guards apply: a new signature within 30 min of the last problem run is
                    // skipped and not recorded, so it can fire later.
                    if (sick != "" && sick != lastProblemSig
                        && DateTimeOffset.Now - started > TimeSpan.FromMinutes(2)
                        && DateTimeOffset.Now - lastProblemRun > TimeSpan.FromMinutes(30))
                    { trigger = "problem"; lastProblemSig = sick; lastProblemRun = DateTimeOffset.Now; }
                }

                // Retrying only on idle ticks keeps a stuck upload from delaying new runs.
                if (trigger is null)
                {
                    // Unfinished upload — try it again.
                    if (unsent != null && await Upload(unsent, unsentReq, ct)) { unsent = null; unsentReq = null; }
                    continue;
                }

                var rep = await _runner.RunAsync(trigger, autoFix: true, ct);
                // A run of any kind resets the 6 h periodic clock.
                lastRun = DateTimeOffset.Now;
                // The marker is written only after the run, so a crash mid-run repeats first_run
                // on the next start; a write failure repeats it only on the next start.
                if (trigger == "first_run") { firstRunDone = true; try { File.WriteAllText(FirstDone, DateTimeOffset.Now.ToString("o")); } catch { } }

                // Written before the upload so the local copy exists even when the upload fails or
                // throws.
                WriteLocal(rep);                                  // ready even without an internet connection
                var ok = await Upload(rep, reqId, ct);
                // Carries the request id with the report so a retried upload still answers the
                // original remote request.
                if (ok) { unsent = null; unsentReq = null; } else { unsent = rep; unsentReq = reqId; }
                _diag.Event("info", $"Diagnostics ({trigger}): {rep["overall"]}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "Diagnostics run failed"); }
        }
    }

    /// <summary>
    /// Is the agent waiting for an analyser it can't see yet: a listener that has no analyser peer
    /// and has received nothing from an analyser.
    /// </summary>
    private bool WaitingForAnalyzer()
    {
        // Serialising the snapshot reads listeners by their JSON names; a missing property throws
        // and the tick is logged and skipped.
        var d = JsonSerializer.SerializeToElement(_diag.Snapshot(), AgentDiagnostics.Json);
        foreach (var l in d.GetProperty("listeners").EnumerateArray())
        {
            if (l.GetProperty("analyzer_peer").ValueKind != JsonValueKind.Null) continue;   // resolved and serving
            if (l.GetProperty("bytes_from_analyzer").GetInt64() != 0) continue;            // falls to the 'problem' check
            return true;
        }
        return false;
    }

    /// <summary>
    /// What this report would call sick: cloud-unreachable, or a listener in an error/unreachable state.
    /// Empty = healthy. Compared between passes — the same problem does not re-run a diagnostics pass.
    /// </summary>
    private string ProblemSignature()
    {
        var probs = new List<string>();
        // Cloud counts as sick only when registered, the last heartbeat failed, and no success for
        // 10 min, or none ever.
        if (_diag.Registered && _diag.LastHeartbeatError != null &&
            (_diag.LastHeartbeatOkAt is null || DateTimeOffset.Now - _diag.LastHeartbeatOkAt > TimeSpan.FromMinutes(10)))
            probs.Add("cloud");
        var d = JsonSerializer.SerializeToElement(_diag.Snapshot(), AgentDiagnostics.Json);
        foreach (var l in d.GetProperty("listeners").EnumerateArray())
        {
            var st = l.GetProperty("state").GetString() ?? "";
            // Each entry is "connection_id:state", e.g. "7:error", so a state change on one
            // listener changes the signature.
            if (st.Contains("error") || st.Contains("unreachable")) probs.Add(l.GetProperty("connection_id").GetInt64() + ":" + st);
        }
        return string.Join("|", probs);
    }

    private static void WriteLocal(Dictionary<string, object?> rep)
    {
        try
        {
            // Write-then-move keeps readers from ever seeing a half-written report.
            var tmp = ReportPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(rep, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, ReportPath, true);
        }
        catch { }
    }

    /// <returns>true = delivered (or there's nothing to deliver to); false = try again later.</returns>
    private async Task<bool> Upload(Dictionary<string, object?> rep, long? reqId, CancellationToken ct)
    {
        // Returning true here clears any unsent report, so reports from before registration are
        // never uploaded.
        if (string.IsNullOrEmpty(_tokens.Read())) return true;   // not yet registered — the report stays local
        try { return await _api.PostDiagnosticsAsync(new { diagnostics_request_id = reqId, context = rep }, ct); }
        catch (Exception ex) { _log.LogInformation("Diagnostics upload failed: {M}", ex.Message); return false; }
    }
}
