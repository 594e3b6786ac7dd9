using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Service.Workers;

/// <summary>
/// Client-side reconciliation:
/// every 24 h ask the server which result_uids of our recent sends it still misses and
/// re-enqueue exactly those.
/// </summary>
public sealed class ReconcileWorker : BackgroundService
{
    private readonly TalvaVioApiClient _api;
    private readonly RawForwarder _fwd;
    private readonly AgentDiagnostics _diag;
    private readonly ILogger<ReconcileWorker> _log;

    public ReconcileWorker(TalvaVioApiClient api, RawForwarder fwd,
        AgentDiagnostics diag, ILogger<ReconcileWorker> log)
    { _api = api; _fwd = fwd; _diag = diag; _log = log; }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // First pass comes 10 minutes after start, then every 24 hours.
        try { await Task.Delay(TimeSpan.FromMinutes(10), ct); } catch { return; }
        while (!ct.IsCancellationRequested)
        {
            try { await RunOnce(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.LogDebug(ex, "reconcile"); }
            try { await Task.Delay(TimeSpan.FromHours(24), ct); } catch { break; }
        }
    }

    /// <summary>Re-enqueues every known-sent result the server did not receive. Returns the count
    /// re-queued.</summary>
    public async Task<int> RunOnce(CancellationToken ct)
    {
        // Without registration no server call is made and 0 is reported.
        if (!_diag.Registered) return 0;
        var sent = RawForwarder.SentUids();        // (uid, spool file) pairs
        if (sent.Count == 0) return 0;

        int requeued = 0;
        // Asks about at most 2000 uids per call; totals from earlier chunks are kept even if a
        // later one fails.
        foreach (var chunk in sent.Chunk(2000))
        {
            var missing = await _api.ReconcileAsync(chunk.Select(x => x.uid).ToList(), ct);
            // Returns without updating LastReconcileAt, so a partial run does not look completed.
            if (missing == null) return requeued;   // no answer: retry next pass
            var missingSet = missing.ToHashSet();
            // Only pairs the server named are resent, matched by uid.
            requeued += _fwd.Requeue(chunk.Where(x => missingSet.Contains(x.uid)).Select(x => x.path));
        }
        _diag.LastReconcileAt = DateTimeOffset.Now;
        _diag.LastReconcileRequeued = requeued;
        if (requeued > 0)
            _diag.Event("warn", $"Reconciliation: talvavio.com did not have {requeued} message(s) sent in the last 7 days; sending them again.");
        return requeued;
    }
}
