using ZalmeVel.Core;
using ZalmeVel.Outbox;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Tap;
using Microsoft.EntityFrameworkCore;

namespace ZalmeVel.Service.Workers;

/// <summary>
/// Drains the outbox to talvavio.com.
///
/// Pushes each row's NormalizedMessage[] JSON as AgentMessageEntry[] in one request.
/// The server answers with a receipt per result.
/// </summary>
public sealed class OutboxFlushWorker : BackgroundService
{
    private readonly IServiceProvider _sp;
    private readonly TalvaVioApiClient _api;
    private readonly ILogger<OutboxFlushWorker> _log;
    private readonly AgentDiagnostics _diag;
    /// <summary>
    /// Delays used for attempt 1 onward; the index is capped at the last slot, so repeated failures
    /// wait 60 s each time.
    /// </summary>
    private static readonly int[] BackoffSeconds = { 1, 2, 4, 8, 16, 32, 60 };

    private const int BatchSize = 50;
    // Rows are pushed through their persisted normalized JSON. Keep each request under a few
    // hundred KB.
    private const int MaxBatchBytes = 512 * 1024;
    /// <summary>
    /// Counts how many upcoming turns fetch only one row; set after a multi-row 4xx so the
    /// offending row can be found alone.
    /// </summary>
    private int _singleRowMode;
    private DateTimeOffset _lastPurge = DateTimeOffset.MinValue;

    // Client id of the i-th forwarded result of an outbox row.
    internal static string UidOf(OutboxRow r, int i)
        => $"{Environment.MachineName}-o{r.Id}-{r.ReceivedAt.UtcTicks}-{i}";

    /// <summary>
    /// Measures the whole list as JSON, so checking after every row costs a full re-serialization
    /// of the batch so far.
    /// </summary>
    private static int Bytes(List<AgentMessageEntry> e)
        => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(e).Length;

    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>Parses the offline API reply into uid -> receipt, for the receipts that are
    /// valid protocol vocabulary (stored / duplicate / rejected).</summary>
    internal static Dictionary<string, string> Receipts(string body)
    {
        var o = new Dictionary<string, string>();
        try
        {
            using var j = System.Text.Json.JsonDocument.Parse(body);
            if (!j.RootElement.TryGetProperty("results", out var rs)
                || rs.ValueKind != System.Text.Json.JsonValueKind.Array)
                return o;
            foreach (var r in rs.EnumerateArray())
            {
                // Entries without a uid cannot be tied to a row and are ignored; those rows then
                // count as "failed".
                var uid = r.TryGetProperty("uid", out var u) ? u.GetString() : null;
                if (string.IsNullOrEmpty(uid)) continue;
                var rc  = r.TryGetProperty("receipt", out var c) ? c.GetString() : null;
                // Any receipt outside the three known words, including a missing one, becomes
                // "failed" so the row is retried.
                o[uid] = rc is "stored" or "duplicate" or "rejected" ? rc : "failed";
            }
        }
        catch { /* an unreadable body leaves the batch outstanding for another attempt */ }
        return o;
    }

    public OutboxFlushWorker(IServiceProvider sp, TalvaVioApiClient api,
        ILogger<OutboxFlushWorker> log, AgentDiagnostics diag)
    { _sp = sp; _api = api; _log = log; _diag = diag; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        int attempt = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _sp.CreateScope();
                var ctx = scope.ServiceProvider.GetRequiredService<OutboxContext>();

                // Rows with no normalized JSON are never picked up, and set-aside rows leave the
                // query because FlushedAt is set.
                var rows = await ctx.Rows
                    .Where(r => r.FlushedAt == null && r.NormalizedJson != null)
                    .OrderBy(r => r.Id)
                    .Take(_singleRowMode > 0 ? 1 : BatchSize)
                    .ToListAsync(stoppingToken);
                // Each turn consumes one unit of single-row mode, including turns that end by
                // throwing.
                if (_singleRowMode > 0) _singleRowMode--;

                // Once an hour, delete flushed rows older than 7 days to free the space.
                if (DateTimeOffset.UtcNow - _lastPurge > TimeSpan.FromHours(1))
                {
                    // Set before the delete runs, so a failed purge is not retried for another
                    // hour.
                    _lastPurge = DateTimeOffset.UtcNow;
                    // The cutoff is a formatted string, so the comparison against ReceivedAt is
                    // textual and relies on the column being stored in this same format.
                    var cutoff = DateTimeOffset.UtcNow.AddDays(-7).ToString("yyyy-MM-dd HH:mm:ss");
                    try { await ctx.Database.ExecuteSqlRawAsync(
                        "DELETE FROM Rows WHERE FlushedAt IS NOT NULL AND ReceivedAt < {0}", cutoff); }
                    catch (Exception ex) { _log.LogDebug(ex, "purge"); }
                }

                if (rows.Count == 0)
                {
                    // An empty backlog resets backoff and polls once a second.
                    attempt = 0;
                    await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                    continue;
                }

                // One entry per message - a raw tap blob decodes to several results, each its own
                // NormalizedMessage.  owner maps each entry's result_uid back to its outbox row so a result the server
                // stored marks only ITS row delivered, not the whole blob.
                var entries = new List<AgentMessageEntry>(rows.Count);
                // Keyed by uid, so each entry belongs to exactly one row; several keys may point
                // at the same row.
                var owner = new Dictionary<string, OutboxRow>();
                int dropped = 0;
                foreach (var r in rows)
                {
                    var messages = DeserializeMessages(r.NormalizedJson!);
                    if (messages.Count == 0)
                    {
                        // An unreadable blob is set aside without uploading.
                        r.RawPayload = string.Empty;         // free the stored bytes
                        r.NormalizedJson = null;
                        r.FlushedAt = DateTimeOffset.UtcNow; // leave the backlog
                        r.LastError = "unreadable normalized payload";
                        dropped++;
                        continue;
                    }

                    // Non-forwardable message kinds are never uploaded - a frame with nothing
                    // else in it is skipped, no 400, no retry loop.
                    var forward = messages.Where(m => MessageKinds.IsForwardable(m.MessageKind)).ToList();
                    if (forward.Count == 0)
                    {
                        r.RawPayload = string.Empty;
                        r.NormalizedJson = null;
                        r.FlushedAt = DateTimeOffset.UtcNow; // explicit verdict: nothing to upload
                        r.LastError = "not forwarded (" +
                            string.Join(",", messages.Select(m => m.MessageKind).Distinct()) + ")";
                        dropped++;
                        continue;
                    }

                    // Only forwardable messages are numbered, so uid index i counts forwardable
                    // results and stays stable only while the filter keeps the same messages in
                    // the same order.
                    for (int i = 0; i < forward.Count; i++)
                    {
                        entries.Add(new AgentMessageEntry(
                            r.AnalyzerConnectionId, r.RawPayload, forward[i], UidOf(r, i)));
                        owner[UidOf(r, i)] = r;
                    }

                    // Respect the body cap: a blob whose results would overflow waits for its next turn.
                    if (Bytes(entries) > MaxBatchBytes && entries.Count > forward.Count)
                    {
                        // Removes only this row's entries; rows already placed earlier in the
                        // batch still go out.
                        entries.RemoveRange(entries.Count - forward.Count, forward.Count);
                        foreach (var u in forward.Select((_, i) => UidOf(r, i)))
                            owner.Remove(u);
                        break;
                    }
                }

                // Persist the rows this turn set aside.
                if (dropped > 0)
                {
                    // Set-aside rows are saved before the push, so a failed request later doesn't
                    // bring them back.
                    await ctx.SaveChangesAsync(stoppingToken);
                    _log.LogInformation("Discarded {N} non-forwardable outbox row(s) without uploading", dropped);
                }

                if (entries.Count == 0)
                {
                    // Loops right away with no delay, since rows were just set aside and more may
                    // be waiting.
                    attempt = 0;  // nothing to send (backlog was only empties) - loop
                    continue;
                }

                var sentRows = owner.Values.Distinct().ToList();
                var body = new AgentMessagesPushBody(Guid.NewGuid().ToString(), entries);
                using var resp = await _api.PushMessagesAsync(body, stoppingToken);
                string text = await resp.Content.ReadAsStringAsync(stoppingToken);

                // ONE request per batch (POLICY): rejected rows are quarantined and the stored
                // rows still marked delivered - nothing resends on a reason the server SAID.
                var receipts = Receipts(text);
                int code = (int)resp.StatusCode;
                // A 502 that still carries receipts is treated as a partial answer, and the
                // receipts are used.
                if (receipts.Count > 0 && (resp.IsSuccessStatusCode || code == (int)System.Net.HttpStatusCode.BadGateway))
                {
                    int done = 0, rejected = 0, retry = 0;
                    foreach (var row in sentRows)
                    {
                        // For the row: any result not stored yet sends it back for a retry;
                        // otherwise a rejected result quarantines it and stored/duplicate
                        // mark it delivered.
                        var statuses = owner.Where(kv => kv.Value == row)
                            .Select(kv => receipts.TryGetValue(kv.Key, out var s) ? s : "failed").ToList();
                        // "failed" is checked first, so a row with both a failed and a rejected
                        // result is retried and not set aside.
                        if (statuses.Any(st => st == "failed"))
                        {
                            row.FlushAttempts++;
                            row.LastError = "some results not stored yet";
                            retry++;
                            continue;
                        }
                        if (statuses.Any(st => st == "rejected"))
                        {
                            // The whole response text, up to 300 chars, is attached as the reason,
                            // not just this row's receipt.
                            if (!DeadLetter.Put(row,
                                $"rejected by talvavio.com: {Trunc(text, 300)}"))
                            { row.LastError = "rejected; could not set aside yet"; retry++; continue; }
                            row.LastError = "rejected";
                            rejected++;
                        }
                        else done++;
                        row.FlushedAt = DateTimeOffset.UtcNow;
                    }
                    // Rows that didn't appear in the response stay un-flushed and are picked up
                    // on the next turn.
                    await ctx.SaveChangesAsync(stoppingToken);
                    // The middle count is always 0 here; retried rows are not reported.
                    _diag.NoteDelivery(done, 0, rejected);
                    if (retry > 0)
                    {
                        // Partial retries back off like a server error; rows that finished are
                        // already saved.
                        attempt = Math.Min(attempt + 1, BackoffSeconds.Length - 1);
                        await Task.Delay(TimeSpan.FromSeconds(BackoffSeconds[attempt]), stoppingToken);
                        continue;
                    }
                    attempt = 0;
                    continue;
                }

                if (resp.IsSuccessStatusCode)
                {
                    // No receipts: trust the 200.
                    foreach (var row in sentRows)
                        row.FlushedAt = DateTimeOffset.UtcNow;
                    await ctx.SaveChangesAsync(stoppingToken);
                    _diag.NoteDelivery(sentRows.Count, 0, 0);
                    attempt = 0;
                    continue;
                }

                // Server-side rejection. Quarantine a row only when it was sent alone.
                if (code is 400 or 409 or 413 or 422)
                {
                    // A rejection is blamed on a row only when the batch had exactly one row; a
                    // one-row batch can still hold several results.
                    if (sentRows.Count == 1)
                    {
                        // The rejection is isolated to this row: Put it aside BEFORE marking it
                        // flushed, never discarding a payload we couldn't safely hand to store.
                        var row = sentRows[0];
                        if (DeadLetter.Put(row, $"HTTP {code}: {Trunc(text, 300)}"))
                        { row.FlushedAt = DateTimeOffset.UtcNow; row.LastError = $"rejected (HTTP {code})"; }
                        else row.LastError = $"rejected (HTTP {code}); could not set aside yet";
                        await ctx.SaveChangesAsync(stoppingToken);
                        _diag.NoteDelivery(0, 0, 1);
                        // No backoff: the next turn moves on to the following rows, or this same
                        // row if setting aside failed.
                        continue;   // keep going with the rest of the backlog
                    }

                    // A 4xx is NOT evidence every row is bad - it may be just one row in the
                    // batch. Send the next 20 rows one at a time, keep every row RETRYABLE, and
                    // only ever quarantine a row the server rejects when alone.
                    _singleRowMode = 20;
                    continue;
                }

                // Server/gateway error: leave rows for retry; bump attempt counts.
                foreach (var row in sentRows)
                { row.FlushAttempts++; row.LastError = $"HTTP {code}"; }
                await ctx.SaveChangesAsync(stoppingToken);
                attempt = Math.Min(attempt + 1, BackoffSeconds.Length - 1);
                _log.LogWarning("Push failed status={Status} - backing off {Sec}s",
                    code, BackoffSeconds[attempt]);
                await Task.Delay(TimeSpan.FromSeconds(BackoffSeconds[attempt]), stoppingToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any unexpected error, including a failed save, backs off with the same shared
                // counter.
                attempt = Math.Min(attempt + 1, BackoffSeconds.Length - 1);
                _log.LogError(ex, "OutboxFlush failed - backing off {Sec}s", BackoffSeconds[attempt]);
                try { await Task.Delay(TimeSpan.FromSeconds(BackoffSeconds[attempt]), stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private static List<NormalizedMessage> DeserializeMessages(string json)
    {
        try
        {
            var list = System.Text.Json.JsonSerializer.Deserialize<List<NormalizedMessage>>(json);
            if (list != null) return list;
        }
        catch (System.Text.Json.JsonException) { /* fall through to old-shape single */ }

        // Falls back to a single object for rows stored in the older non-array shape.
        try
        {
            var single = System.Text.Json.JsonSerializer.Deserialize<NormalizedMessage>(json);
            if (single != null) return new List<NormalizedMessage> { single };
        }
        catch (System.Text.Json.JsonException) { }

        // An empty list marks the row as unreadable for the caller.
        return new List<NormalizedMessage>();
    }
}
