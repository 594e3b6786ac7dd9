using System.Net.Http.Headers;
using System.Net.Http.Json;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVel.Service.Workers;

namespace ZalmeVel.Service.Tap;

/// <summary>
/// Delivers captured QC messages from the local spool to talvavio.com. The tap side only writes spool files;
/// this background worker POSTs them, moves the file to the sent folder on a durable receipt, keeps failures on
/// disk and retries with backoff. A message on disk survives cloud outages and agent restarts.
/// </summary>
public sealed class RawForwarder : BackgroundService
{
    private readonly TokenStore _tokens;
    private readonly IHttpClientFactory _http;
    private readonly AgentDiagnostics _diag;
    private readonly ILogger<RawForwarder> _log;
    /// <summary>
    /// Counted against _pendingCount, which Enqueue raises and each send pass resets from the
    /// directory.
    /// </summary>
    private const int MaxSpool = 200_000;            // back-pressure: pause capture rather than fill the disk
    /// <summary>
    /// 200 MB, which is 209,715,200 bytes.
    /// </summary>
    private const long MinFreeBytes = 200L * 1024 * 1024;
    private int _pendingCount;

    /// <summary>Spool directory, created on demand.</summary>
    private static string SpoolDir
    {
        get
        {
            string dir = Path.Combine(AgentPaths.BaseDir, "spool");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Messages the cloud will not accept (rejected, or a bad envelope). Kept for diagnostics.</summary>
    private static string RejectedDir => AgentPaths.Rejected;

    private static string SentDir
    {
        get
        {
            string dir = Path.Combine(SpoolDir, "sent");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Where rejected messages were kept before the agent had its own folder for them.</summary>
    private static string LegacyFailedDir => Path.Combine(SpoolDir, "failed");

    public RawForwarder(TokenStore tokens, IHttpClientFactory http, AgentDiagnostics diag, ILogger<RawForwarder> log)
    {
        _tokens = tokens; _http = http; _diag = diag; _log = log;
    }

    /// <summary>
    /// Queue a tap event for delivery. Returns false when the spool is closed under back-pressure or has run out of
    /// space and the event is therefore lost. Each one must be stated plainly: silent loss is the failure this
    /// prevents.
    /// </summary>
    public bool Enqueue(SpoolItem item)
    {
        try
        {
            if (_pendingCount >= MaxSpool)
            {
                Problem($"{_pendingCount} messages are waiting to upload (limit {MaxSpool}); check the internet connection");
                return false;
            }
            try
            {
                // Unchecked free space let the spool write straight into a full disk.
                string root = Path.GetPathRoot(Path.GetFullPath(SpoolDir))!;
                // An empty root, or any error from DriveInfo, skips the space check and the write
                // is still attempted.
                if (!string.IsNullOrEmpty(root))
                {
                    var drive = new DriveInfo(root);
                    if (drive.IsReady && drive.AvailableFreeSpace < MinFreeBytes)
                    {
                        // 1048576 bytes make one MB, so 150,000,000 free shows as 143 MB.
                        Problem($"disk {root} is almost full ({drive.AvailableFreeSpace / 1048576} MB free)");
                        return false;
                    }
                }
            }
            catch { }
            // Identify each message uniquely so a device that replays its buffer after a timeout cannot record the
            // same message twice. Keeping the uid on the item makes retries idempotent end to end.
            string uid = item.uid ?? $"{Environment.MachineName}-{item.connection_id}-{Guid.NewGuid():N}";
            item = item with { uid = uid };
            // Write to a temp name then move: the forwarder never reads a partially-written file. The moment in the
            // name keeps the spool in the order the messages are captured in, so they are sent in that order.
            string finalName = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{item.connection_id}-{Guid.NewGuid():N}.json";
            string tmp = Path.Combine(SpoolDir, finalName + ".tmp");
            byte[] bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(item);
            // CreateNew fails rather than overwrite. WriteThrough with Flush(true) puts the bytes
            // on disk before the move makes the file visible.
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
            File.Move(tmp, Path.Combine(SpoolDir, finalName));
            // Count the file only once it carries its final name.
            Interlocked.Increment(ref _pendingCount);
            _diag.SpoolProblem = null;
            _diag.NoteSaved();
            // Wakes the send loop out of its wait.
            _signal.Release();
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not spool QC message");
            Problem("could not save a QC message on this PC: " + ex.Message);
            return false;
        }
    }

    private void Problem(string text) { _diag.SpoolProblem = text; _diag.Event("error", "Storage: " + text); }

    public override Task StartAsync(CancellationToken ct)
    {
        try
        {
            // Files from an interrupted write (see Enqueue) are finished or set aside before sending starts, so
            // the forwarder never reads one half written.
            foreach (string f in Directory.GetFiles(SpoolDir, "*.json.tmp"))
            {
                try
                {
                    // f[..^4] removes ".tmp" and leaves the ".json" name the loop picks up. Empty
                    // or unparsable leftovers go to the rejected folder instead.
                    if (new FileInfo(f).Length > 0 && IsJson(f)) File.Move(f, f[..^4], true);
                    else File.Move(f, Path.Combine(RejectedDir, Path.GetFileName(f)), true);
                }
                catch { }
            }

            // Rejected messages from before the agent had its own folder.
            if (Directory.Exists(LegacyFailedDir))
                foreach (string f in Directory.GetFiles(LegacyFailedDir))
                    try { File.Move(f, Path.Combine(RejectedDir, Path.GetFileName(f)), true); } catch { }

            // Recount from disk only after the leftover temp files have been finished, so
            // recovered messages are included in the starting total.
            _pendingCount = Directory.GetFiles(SpoolDir, "*.json").Length;
            Housekeeping();
        }
        catch { }
        // Recovery errors are swallowed, so the worker always starts, even with a damaged spool.
        return base.StartAsync(ct);
    }

    /// <summary>Well-formed JSON. Used to tell an interrupted spool write from one that genuinely failed.</summary>
    private static bool IsJson(string f)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(f));
            return true;
        }
        catch { return false; }
    }

    /// <summary>Keep the spool from growing without limit: delivered copies age out, rejected ones too.</summary>
    private void Housekeeping()
    {
        // Set the time first, so a housekeeping run that fails is not repeated on every pass.
        _lastHousekeeping = DateTimeOffset.Now;
        Prune(SentDir, KeepSent);
        Prune(RejectedDir, KeepRejected);
        Quarantine.Prune();
        // SpoolFailed mirrors the rejected count; a listing error leaves both unchanged.
        try { _diag.RejectedCount = Directory.GetFiles(RejectedDir, "*.json").Length; _diag.SpoolFailed = _diag.RejectedCount; } catch { }
        _diag.QuarantineCount = Quarantine.Count();
    }

    // Delivered copies are kept a week, rejected ones a month.
    internal static void Prune(string dir, TimeSpan keep)
    {
        // Everything in the folder is pruned, including the .why.txt notes beside rejected files.
        // A file must be older than the whole keep period; one exactly 7 days old stays.
        try { foreach (string f in Directory.GetFiles(dir)) if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > keep) File.Delete(f); } catch { }
    }
    public static readonly TimeSpan KeepSent = TimeSpan.FromDays(7);
    public static readonly TimeSpan KeepRejected = TimeSpan.FromDays(30);

    private readonly SemaphoreSlim _signal = new(0);
    private DateTimeOffset _lastHousekeeping = DateTimeOffset.MinValue;

    /// <summary>Move files back into the spool so they are sent again.</summary>
    public int Requeue(IEnumerable<string> files)
    {
        int n = 0;
        foreach (string f in files)
        {
            try
            {
                string dest = Path.Combine(SpoolDir, Path.GetFileName(f));
                File.Move(f, dest, true);
                // The name keeps its original capture time, so a requeued file is sent in its
                // original place in the order. Only the write time restarts.
                File.SetLastWriteTimeUtc(dest, DateTime.UtcNow);
                n++;
            }
            catch { }
        }
        // The counter changes only by the number of files that actually moved.
        if (n > 0) { Interlocked.Add(ref _pendingCount, n); _signal.Release(); }
        return n;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        TimeSpan backoff = TimeSpan.FromSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            if (DateTimeOffset.Now - _lastHousekeeping > TimeSpan.FromHours(1)) Housekeeping();
            // The listing below holds every file queued so far, so their stored wake-ups are
            // dropped; otherwise each would cut a later backoff short.
            while (_signal.Wait(0)) { }
            string[] files;
            // File names start with the capture time as yyyyMMddHHmmssfff, so an ordinal sort puts
            // the oldest capture first.
            try { files = Directory.GetFiles(SpoolDir, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray(); }
            catch { files = Array.Empty<string>(); }
            _diag.SpoolPending = files.Length;
            // Resync the counter with the directory listing on every pass. Any drift from the
            // Interlocked increments and decrements is corrected here, and Enqueue's MaxSpool
            // check relies on this value.
            _pendingCount = files.Length;
            _diag.OldestPendingAt = files.Length > 0 ? OldestOf(files[0]) : null;

            bool progressed = false;
            bool transient = false;
            // At most 50 sends per pass. After that the spool is listed again, so new files and
            // the housekeeping check are picked up.
            foreach (string f in files.Take(50))
            {
                if (ct.IsCancellationRequested) break;
                var outcome = await SendOne(f, ct);
                if (outcome == Outcome.Sent || outcome == Outcome.Dropped) progressed = true;
                // Stop at the first transient failure. Later messages then cannot overtake the one
                // being kept, and a failing cloud is not hit once for every queued file.
                if (outcome == Outcome.Retry) { transient = true; break; }
            }
            // Back off exponentially, up to two minutes, while the cloud keeps failing.
            if (transient) backoff = TimeSpan.FromSeconds(Math.Min(120, backoff.TotalSeconds * 2));
            else backoff = TimeSpan.FromSeconds(2);
            // Wait only when nothing moved or a send must be retried. With repeated retries the
            // wait runs 4, 8, 16, 32, 64, then 120 seconds. An idle wait lasts 30 seconds.
            if (!progressed || transient)
            {
                // Enqueue and Requeue release the semaphore, so a file queued after the listing
                // ends the wait early, even during a backoff.
                try { await _signal.WaitAsync(transient ? backoff : TimeSpan.FromSeconds(30), ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>When a pending message was captured, read back from its file name. Null when the name is not one of ours.</summary>
    private static DateTimeOffset? OldestOf(string file)
    {
        string name = Path.GetFileName(file);
        // The first 17 characters must be the capture stamp. Names from elsewhere return null
        // instead of throwing.
        if (name.Length < 17 ||
            !DateTime.TryParseExact(name[..17], "yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime t))
            return null;
        // The name is read as UTC and then shown in local time.
        return new DateTimeOffset(t, TimeSpan.Zero).ToLocalTime();
    }

    private async Task<Outcome> SendOne(string file, CancellationToken ct)
    {
        SpoolItem? item;
        try { item = System.Text.Json.JsonSerializer.Deserialize<SpoolItem>(await File.ReadAllTextAsync(file, ct)); }
        catch { SetAside(file, "unreadable spool file"); return Outcome.Dropped; }
        // JSON text "null" deserializes to null, not an exception, so it is handled separately.
        if (item is null) { SetAside(file, "empty spool file"); return Outcome.Dropped; }

        // Messages written by an agent that predates this column have no uid yet: mint one now and write it
        // back, so delivery is retry-safe from this send onwards.
        if (item.uid is null)
        {
            item = item with { uid = $"{Environment.MachineName}-{item.connection_id}-{Guid.NewGuid():N}" };
            // Rewrite through a temp file and move it over the original, so the file is never left
            // half rewritten. If the rewrite fails, the message stays and is retried with a new
            // uid on the next attempt.
            try
            {
                string tmp = file + ".uid.tmp";
                await File.WriteAllTextAsync(tmp, System.Text.Json.JsonSerializer.Serialize(item), ct);
                File.Move(tmp, file, true);
            }
            catch { return Outcome.Retry; }
        }

        // Never relay the instrument traffic to an address that was not agreed at registration.
        if (!TrustedHosts.IsTrusted(item.ingest_url, out string trustReason))
        {
            _diag.Event("error", "Upload address refused (" + trustReason + "); message set aside, not sent", item.connection_id);
            SetAside(file, "untrusted ingest address: " + trustReason); return Outcome.Dropped;
        }

        string? token = _tokens.Read();
        // With no token the file is kept and retried; nothing is dropped while the agent is
        // unregistered.
        if (string.IsNullOrEmpty(token)) { _diag.LastIngestResult = "not registered (no token)"; return Outcome.Retry; }

        try
        {
            // The shared handler must outlive this short-lived client, so it is not disposed with
            // it.
            var client = new HttpClient(TalvaVioApiClient.Shared, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(30) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ZalmeVel/" + ThisAssembly.Version);
            var resp = await client.PostAsJsonAsync(item.ingest_url, new
            {
                raw = item.raw,
                protocol = item.protocol,
                source = item.source,
                agent_version = ThisAssembly.Version,
                connection_id = item.connection_id,
                captured_at = item.captured_at,
                encoding = item.encoding,
                uid = item.uid,
                test = item.test,
            }, ct);

            string body = await resp.Content.ReadAsStringAsync(ct);
            _diag.LastIngestAt = DateTimeOffset.Now;
            _diag.LastIngestResult = $"{(int)resp.StatusCode} {Trunc(body, 220)}";

            int s = (int)resp.StatusCode;
            // Checked before success. A 3xx keeps the message, and the Bearer token is never sent
            // on to another address.
            if (s is >= 300 and < 400)
            {
                // Never follow a redirect automatically - it would carry the Bearer token with it.
                _diag.Event("warn", $"Cloud ingest answered with a redirect ({(int)resp.StatusCode}); not followed. Keeping the message.", item.connection_id);
                return Outcome.Retry;
            }
            if (resp.IsSuccessStatusCode)
            {
                _diag.NoteUploaded();
                // A 200 alone does not say the message is stored: only a durable receipt lets it leave the spool.
                var receipt = ReceiptOf(body);
                switch (receipt)
                {
                    case Receipt.Stored:
                    case Receipt.Duplicate:
                        break;
                    case Receipt.Rejected:
                        // Test messages are never set aside. They are deleted and the result is
                        // recorded through the verify uid.
                        if (item.test)
                        {
                            try { File.Delete(file); } catch { }
                            Interlocked.Decrement(ref _pendingCount);
                            _diag.VerifyRejectedUid = item.uid;
                            return Outcome.Dropped;
                        }
                        _diag.Event("error", "talvavio.com refused a message: " + Trunc(body, 200), item.connection_id);
                        SetAside(file, Trunc(body, 500));
                        _diag.NoteDelivery(0, 0, 1);
                        return Outcome.Dropped;
                    default:
                        // A 200 with no receipt does not say the message is stored, so the message is kept and
                        // retried exactly as if the post had failed.
                        _diag.Event("warn", $"Cloud answered {(int)resp.StatusCode} without a storage receipt; keeping the message and retrying", item.connection_id);
                        return Outcome.Retry;
                }

                if (item.test)
                {
                    try { File.Delete(file); } catch { }
                    Interlocked.Decrement(ref _pendingCount);
                    // This is an exact text match, so "test": true written with a space does not
                    // count as stored.
                    if (body.Contains("\"test\":true")) _diag.VerifyStoredUid = item.uid;
                    else _diag.VerifyRejectedUid = item.uid;
                    return Outcome.Sent;
                }

                Delivered(file, item);
                if (receipt == Receipt.Stored) _diag.NoteDelivery(1, 0, 0);
                else _diag.NoteDelivery(0, 1, 0);
                return Outcome.Sent;
            }
            // 401, 408, 429, 503 and every 5xx keep the file for a later retry. Any other status
            // is final.
            if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized
                or System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests
                or System.Net.HttpStatusCode.ServiceUnavailable
                || (int)resp.StatusCode >= 500)
            {
                _diag.Event("warn", $"Cloud ingest {(int)resp.StatusCode}; will retry", item.connection_id);
                return Outcome.Retry;   // keep the file; retry later
            }
            // A test message that is refused outright is deleted rather than kept.
            if (item.test)
            {
                try { File.Delete(file); } catch { }
                Interlocked.Decrement(ref _pendingCount);
                _diag.VerifyRejectedUid = item.uid;
                return Outcome.Dropped;
            }
            _diag.Event("error", $"Cloud rejected a message ({(int)resp.StatusCode}): {Trunc(body, 200)}", item.connection_id);
            SetAside(file, $"HTTP {(int)resp.StatusCode}: {Trunc(body, 500)}");
            _diag.NoteDelivery(0, 0, 1);
            return Outcome.Dropped;   // rejected for good; keep aside for diagnostics
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Outcome.Retry; }
        catch (Exception ex)
        {
            // Cancellation during shutdown is caught above and also keeps the file, so a message
            // in flight is sent again after restart.
            _diag.LastIngestResult = "network: " + ex.Message;
            return Outcome.Retry;     // network error: keep the file; retry
        }
    }

    private void Delivered(string file, SpoolItem item)
    {
        // If the move to the sent folder fails, the file is deleted so it is not uploaded again.
        // The counter drops in either case.
        try
        {
            string dest = Path.Combine(SentDir, Path.GetFileName(file));
            File.Move(file, dest, true);
            File.SetLastWriteTimeUtc(dest, DateTime.UtcNow);    // age it from when it arrived, not when captured
        }
        catch { try { File.Delete(file); } catch { } }
        Interlocked.Decrement(ref _pendingCount);
    }

    private void SetAside(string f, string why)
    {
        try
        {
            string dest = Path.Combine(RejectedDir, Path.GetFileName(f));
            File.Move(f, dest, true);
            File.SetLastWriteTimeUtc(dest, DateTime.UtcNow);    // age from when it was set aside, not when captured
            File.WriteAllText(dest + ".why.txt", $"{DateTimeOffset.Now:o} {why}");
            // The counter drops only after the move succeeded. If the move fails, the file stays
            // in the spool and is counted on the next resync.
            Interlocked.Decrement(ref _pendingCount);
            _diag.RejectedCount = Directory.GetFiles(RejectedDir, "*.json").Length;
            _diag.SpoolFailed = _diag.RejectedCount;
        }
        catch { }
    }

    /// <summary>A captured message waiting in the spool.</summary>
    public sealed record SpoolItem(long connection_id, string protocol, string raw, string source, string ingest_url, DateTimeOffset captured_at, string encoding = "")
    {
        public string? uid { get; init; }
        public bool test { get; init; }
    }

    private enum Outcome { Sent, Dropped, Retry }

    /// <summary>How the cloud answered a delivery that it accepted (HTTP 200).</summary>
    public enum Receipt { None, Stored, Duplicate, Rejected }

    /// <summary>
    /// Whether a 200 answer carried a durable receipt: an explicit receipt, a message_log row, or the server
    /// telling it the message is already there.
    /// </summary>
    public static Receipt ReceiptOf(string body)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            var r = doc.RootElement;
            if (r.ValueKind != System.Text.Json.JsonValueKind.Object) return Receipt.None;
            // Only a JSON true counts. The string "true" or the number 1 does not.
            bool T(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.True;
            // An explicit receipt field decides the result. An unknown value gives None and does
            // not fall through to the older fields.
            if (r.TryGetProperty("receipt", out var rc) && rc.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                switch (rc.GetString())
                {
                    case "stored": return Receipt.Stored;
                    case "duplicate": return Receipt.Duplicate;
                    case "rejected": return Receipt.Rejected;
                    default: return Receipt.None;
                }
            }
            if (T("duplicate"))
                return Receipt.Duplicate;
            if (T("durable") || T("ignored"))
                return Receipt.Stored;
            // The message_log id must be a positive whole number that fits in a long; 0 or a
            // fraction gives None.
            if (r.TryGetProperty("message_log_id", out var id) && id.ValueKind == System.Text.Json.JsonValueKind.Number
                && id.TryGetInt64(out long v) && v > 0)
                return Receipt.Stored;
            return Receipt.None;
        }
        catch { return Receipt.None; }
    }

    /// <summary>Whether the 200 answer carried a durable receipt that lets the message be deleted or counted.</summary>
    public static bool HasDurableReceipt(string body)
    {
        return ReceiptOf(body) is Receipt.Stored or Receipt.Duplicate;
    }

    /// <summary>
    /// Counts UTF-16 chars, so a cut may split a surrogate pair.
    /// </summary>
    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// The uids that have been sent, with the path of the file for each.
    /// </summary>
    public static List<(string uid, string path)> SentUids()
    {
        var uids = new List<(string uid, string path)>();
        try
        {
            foreach (string f in Directory.GetFiles(SentDir, "*.json"))
            {
                try
                {
                    var item = System.Text.Json.JsonSerializer.Deserialize<SpoolItem>(File.ReadAllText(f));
                    // Sent files without a uid are left out of the list.
                    if (item?.uid is not null) uids.Add((item.uid, f));
                }
                catch { }
            }
        }
        catch { }
        return uids;
    }
}
