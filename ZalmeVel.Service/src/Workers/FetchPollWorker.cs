using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Drivers;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Service.Workers;

/// <summary>
/// Polls the cloud for pending ON-DEMAND FETCH REQUESTS and handles them by
/// asking the active listener of the target analyzer connection (the "host
/// query"). Driver-provided query frames go to the analyzer; the matching
/// response frame is parsed and goes back to the cloud for the portal's Fetch
/// Results page. If the analyzer's listener is not active, the request fails
/// with FAILED. RANGE requests read past results over a date range instead.
/// </summary>
public sealed class FetchPollWorker : BackgroundService
{
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(60);

    private readonly TalvaVioApiClient _api;
    private readonly DriverRegistry _drivers;
    private readonly ConnectionSnapshot _snapshot;
    private readonly AnalyzerListenerSupervisor _supervisor;
    private readonly ILogger<FetchPollWorker> _log;
    private readonly RawForwarder _fwd;
    private readonly AgentDiagnostics _diag;

    public FetchPollWorker(
        TalvaVioApiClient api,
        DriverRegistry drivers,
        ConnectionSnapshot snapshot,
        AnalyzerListenerSupervisor supervisor,
        ILogger<FetchPollWorker> log,
        RawForwarder fwd,
        AgentDiagnostics diag)
    {
        _api = api;
        _drivers = drivers;
        _snapshot = snapshot;
        _supervisor = supervisor;
        _log = log;
        _fwd = fwd;
        _diag = diag;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Short inter-poll interval — fetch requests are operator-driven and
        // should feel near-real-time in the portal. 5s is generous against the
        // analyzer's 60s query timeout while keeping idle API load low.
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await PollOnceAsync(stoppingToken); }
            catch (Exception ex) { _log.LogWarning(ex, "Fetch poll failed; will retry"); }
            // A cancelled delay ends the loop quietly; a failed poll only logs and waits 5s before
            // retrying.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task PollOnceAsync(CancellationToken ct)
    {
        IReadOnlyList<FetchRequestRow> pending = await _api.PollFetchRequestsAsync(ct);
        if (pending.Count == 0) return;
        _log.LogInformation("FetchPoll picked up {N} request(s)", pending.Count);
        foreach (var req in pending)
        {
            // Requests are handled one after another, so a slow host query, which can take up to
            // QueryTimeout, delays the rest of the batch.
            await HandleOneAsync(req, ct);
        }
    }

    private async Task HandleOneAsync(FetchRequestRow req, CancellationToken ct)
    {
        // RANGE requests bypass the listener and host query entirely and read stored results.
        if (string.Equals(req.fetch_kind, "RANGE", StringComparison.OrdinalIgnoreCase))
        {
            await HandleRangeAsync(req, ct);
            return;
        }
        // Look up target connection in this agent's local snapshot.
        var conn = _snapshot.Current.FirstOrDefault(c => c.id == req.analyzer_connection_id);
        if (conn is null)
        {
            await _api.SubmitFetchResultAsync(req.id, "NOT_SUPPORTED", null,
                "Connection not active on this agent.", ct);
            return;
        }

        // Driver-owned query construction — keeps ASTM frame shape out of this
        // generic code path. A driver that doesn't implement host-query returns
        // null from BuildHostQuery; surface that as NOT_SUPPORTED so the portal
        // can show a clear "this analyzer/driver doesn't support fetch" hint
        // instead of a confusing FAILED.
        IDriver driver;
        try { driver = _drivers.Resolve(conn.driver_id, conn.protocol); }
        catch (Exception)
        {
            await _api.SubmitFetchResultAsync(req.id, "NOT_SUPPORTED", null,
                "No driver registered for connection.", ct);
            return;
        }
        // Missing fields fall back to QC, SAMPLE_ID and then sample_id; an empty identifier is
        // passed on for the driver to accept or reject.
        var payload = new FetchRequestPayload(
            FetchRequestId: req.id,
            FetchKind: req.fetch_kind ?? "QC",
            IdentifierType: req.identifier_type ?? "SAMPLE_ID",
            IdentifierValue: req.identifier_value ?? req.sample_id ?? "");
        var queryFrames = driver.BuildHostQuery(payload);
        if (queryFrames is null)
        {
            await _api.SubmitFetchResultAsync(req.id, "NOT_SUPPORTED", null,
                $"Driver '{conn.driver_id}' does not support host-query for {payload.FetchKind}/{payload.IdentifierType}.", ct);
            return;
        }

        // The worker is looked up only after the driver check, so an unsupported driver reports
        // NOT_SUPPORTED even when the analyzer is offline.
        var worker = _supervisor.TryGetWorker(conn.id);
        if (worker is null)
        {
            await _api.SubmitFetchResultAsync(req.id, "FAILED", null,
                "No active listener for this connection (analyzer may be offline).", ct);
            return;
        }

        var matcher = driver.BuildResponseMatcher(payload);
        var ctx = new AgentConnectionContext(conn.id, conn.driver_id,
            conn.qc_sample_id_pattern, conn.auto_accept_qc);

        string? responseRaw;
        try
        {
            responseRaw = await worker.RunQueryAsync(queryFrames, matcher, QueryTimeout, ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Listener.RunQueryAsync threw for request {Id}", req.id);
            await _api.SubmitFetchResultAsync(req.id, "FAILED", null, ex.Message, ct);
            return;
        }

        // RunQueryAsync also returns null for a busy slot, a one-way transport, cancellation or a
        // write error, and each of these is reported here as TIMED_OUT.
        if (responseRaw is null)
        {
            await _api.SubmitFetchResultAsync(req.id, "TIMED_OUT", null,
                $"No matching response from analyzer within {QueryTimeout.TotalSeconds:F0}s.", ct);
            return;
        }

        IReadOnlyList<Core.NormalizedMessage> msgs;
        // Parse runs once on the raw matched payload, using the connection's QC pattern and
        // auto-accept setting from ctx.
        try { msgs = driver.Parse(responseRaw, ctx); }
        catch (Exception ex)
        {
            _log.LogError(ex, "Parsing host-query response failed for request {Id}", req.id);
            await _api.SubmitFetchResultAsync(req.id, "FAILED", null,
                "Driver could not parse the analyzer's response: " + ex.Message, ct);
            return;
        }
        await _api.SubmitFetchResultAsync(req.id, "COMPLETED", msgs, null, ct);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // RANGE fetch — past results over a date range, read from the connection's
    // database (or history database) or its watch folder.
    // ─────────────────────────────────────────────────────────────────────────

    private async Task HandleRangeAsync(FetchRequestRow req, CancellationToken ct)
    {
        var conn = _snapshot.Current.FirstOrDefault(c => c.id == req.analyzer_connection_id);

        // Build TapConfig from the snapshot connection (preferred). Fall back to a
        // stub config if the connection isn't in the local snapshot but the
        // request carries its own database settings.
        var db = JobDb(req.db);
        // Either a snapshot connection or job-supplied database settings is enough; with neither,
        // nothing can be read.
        if (conn is null && db is null)
        {
            await _api.SubmitRangeResultAsync(req.id, "FAILED", 0, 0,
                "Connection not active on this agent.", ct);
            return;
        }
        // Both dates must parse; an inverted range is not rejected here.
        if (!DateOnly.TryParse(req.range_from, out var from) || !DateOnly.TryParse(req.range_to, out var to))
        {
            await _api.SubmitRangeResultAsync(req.id, "FAILED", 0, 0,
                "Invalid date range.", ct);
            return;
        }

        // Without a snapshot connection a DB-type stub is built from the request id and fed the
        // job's database settings, so only a database read is possible on this path.
        var tap = conn is null
            ? new TapConfig(req.analyzer_connection_id, $"connection-{req.analyzer_connection_id}",
                "ASTM", "DB", null, 9600, null, null, db, "analyzer_client", null, null, null,
                "qc_only", "https://talvavio.com/app/api/connect/ingest.php", "always_qc", null,
                SerialSettings.From(null, null, null, null), null, null, null, null, null)
            : TapConfig.From(conn);
        // Job settings override the stored ones: for a DB connection they replace the main
        // database, otherwise they become the history database used for live-stream analyzers.
        if (db is not null)
        {
            tap = tap.ConnectionType == "DB"
                ? tap with { Db = db }
                : tap with { HistoryDb = db };
        }

        _diag.Event("info", $"{tap.Name}: fetching past results {from:yyyy-MM-dd} to {to:yyyy-MM-dd}", tap.ConnectionId);
        try
        {
            // A history database takes precedence over the watch folder, so a FILE connection
            // whose job carries database settings is read from the database.
            if (tap.ConnectionType == "DB" || tap.HistoryDb is not null)
            {
                var d = tap.ConnectionType == "DB" ? tap.Db : tap.HistoryDb;
                if (d is null)
                    throw new InvalidOperationException("No database settings on this connection");
                var (rows, msgs) = await DbPullWorker.FetchRangeAsync(tap, d, _fwd, from, to, req.id, ct);
                await _api.SubmitRangeResultAsync(req.id, "COMPLETED", rows, msgs, null, ct);
                _diag.Event("info", $"{tap.Name}: past-result fetch read {rows} row(s)", tap.ConnectionId);
            }
            else if (tap.ConnectionType == "FILE")
            {
                var (sent, skipped) = WatchFolderWorker.FetchRange(tap, _fwd, from, to, req.id);
                // For folder reads, the row count is zero and the sent count is reported as the
                // message count.
                await _api.SubmitRangeResultAsync(req.id, "COMPLETED", 0, sent,
                    skipped > 0 ? $"{skipped} file(s) skipped (empty, in use or over 6 MB)" : null, ct);
                _diag.Event("info", $"{tap.Name}: past-result fetch sent {sent} file(s)", tap.ConnectionId);
            }
            else
            {
                await _api.SubmitRangeResultAsync(req.id, "FAILED", 0, 0,
                    "This connection receives a live stream: re-send the results from the analyzer.", ct);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Range fetch {Id} failed", req.id);
            _diag.Event("error", $"{tap.Name}: past-result fetch failed: {ex.Message}", tap.ConnectionId);
            await _api.SubmitRangeResultAsync(req.id, "FAILED", 0, 0, ex.Message, ct);
        }
    }

    // ─── db body from the job ───────────────────────────────────────────────

    /// The fetch request's database settings, for analyzers that send results by
    /// live stream and so have no Database connection stored.
    private static TapDbConfig? JobDb(JsonElement? e)
    {
        // Anything other than a JSON object, including null, means the job carries no database
        // settings.
        if (e is not { ValueKind: JsonValueKind.Object }) return null;
        return new TapDbConfig(
            Str("kind"), Str("host"), Int("port"),
            Str("database"), Str("user"), Str("pass"),
            Str("query"), Int("every_minutes") ?? 15,
            Str("watermark_column"), Str("date_column"),
            Str("time_column"));
        string? Str(string k) => e is { } c && c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        int? Int(string k) => e is { } c && c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
    }
}
