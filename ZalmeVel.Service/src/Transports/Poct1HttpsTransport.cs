/*
 * Receives POCT1-A2 XML messages as HTTP POST bodies, stores each one as a file in a
 * per-connection inbox directory, and passes the file paths to a single reader through a bounded
 * channel. OpenAsync starts the listener, queues again any .xml files left in the inbox, and
 * starts the accept loop. Each request is handled on its own task, at most four at a time, and
 * gets 202 only after its file is on disk and its path is queued. ReadMessagesAsync yields each
 * file's text and deletes the file afterwards. DisposeAsync stops the listener and completes the
 * channel, so the reader finishes once the queue drains.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace ZalmeVel.Service.Transports;

/// <summary>POCT1-A2 over HTTP POST.
/// The analyzer POSTs each XML message body as an HTTP request; we persist it and
/// answer 202. Binding defaults to loopback; poct_allow_ips in the driver config adds
/// a '+' prefix bind behind the source-IP allow-list.</summary>
public sealed class Poct1HttpsTransport : ITransport, IAsyncDisposable
{
    /// <summary>
    /// Byte cap on a body, checked against the declared Content-Length and again while reading,
    /// because that header may be missing.
    /// </summary>
    private const int MaxBody = 1_000_000;
    private readonly int _port;
    private readonly ILogger _log;
    private readonly string[]? _allowIps;
    private readonly string? _key;
    private HttpListener? _listener;
    private readonly string _inbox;
    /// <summary>
    /// Four handler slots; AcceptLoop answers a fifth concurrent request with 503 instead of
    /// waiting for a slot.
    /// </summary>
    private readonly SemaphoreSlim _busy = new(4);
    private readonly Channel<string> _files = Channel.CreateBounded<string>(new BoundedChannelOptions(500) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });

    public Poct1HttpsTransport(int port, ILogger log, object? driverConfig = null, long connectionId = 0)
    {
        _port = port; _log = log;
        var (ips, key) = ReadConfig(driverConfig);
        _allowIps = ips; _key = key;
        // Each connectionId gets its own subdirectory, so its recovery scan sees only its own
        // files.
        _inbox = Path.Combine(AgentPaths.SecureDir, "poct-inbox", connectionId.ToString());
        Directory.CreateDirectory(_inbox);
    }

    /// <summary>
    /// Accepts a JsonElement, a JSON string, null, or any other object serialized to JSON. Anything
    /// that is not a JSON object, or fails to parse, yields no IPs and no key. Entries that do not
    /// parse as IP addresses are dropped, and a blank key counts as none.
    /// </summary>
    internal static (string[] AllowIps, string? Key) ReadConfig(object? dc)
    {
        try
        {
            var cfg = dc switch
            {
                System.Text.Json.JsonElement e => e,
                string s when s.Length > 0 => System.Text.Json.JsonElement.Parse(s),
                null => default,
                _ => System.Text.Json.JsonSerializer.SerializeToElement(dc)
            };
            if (cfg.ValueKind != System.Text.Json.JsonValueKind.Object) return (Array.Empty<string>(), null);
            var ips = cfg.TryGetProperty("poct_allow_ips", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Array
                ? a.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => System.Net.IPAddress.TryParse(x, out _)).ToArray()
                : Array.Empty<string>();
            string? key = cfg.TryGetProperty("poct_key", out var k) && k.ValueKind == System.Text.Json.JsonValueKind.String ? k.GetString() : null;
            return (ips, string.IsNullOrWhiteSpace(key) ? null : key);
        }
        catch { return (Array.Empty<string>(), null); }
    }

    public string Description => _allowIps is { Length: > 0 } ? $"POCT1A/HTTP :{_port} (from {string.Join(", ", _allowIps)})" : $"POCT1A/HTTP 127.0.0.1:{_port}";

    public Task OpenAsync(CancellationToken ct)
    {
        _listener = new HttpListener();
        // With an empty allow-list only the loopback names are bound; otherwise '+' binds every
        // interface and SourceAllowed filters the callers.
        if (_allowIps is not { Length: > 0 })
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Prefixes.Add($"http://localhost:{_port}/");
        }
        else _listener.Prefixes.Add($"http://+:{_port}/");
        _listener.Start();
        _log.LogInformation("POCT1-A2 listener: {Desc}", Description);
        // crash recovery: messages persisted before a crash but not yet consumed
        // are queued again, oldest first; past the queue's 500 they wait for space.
        var saved = Directory.GetFiles(_inbox, "*.xml").OrderBy(x => x).ToList();
        // Runs in the background so OpenAsync does not wait for queue space; new requests may be
        // queued between these files.
        _ = Task.Run(async () => { foreach (var f in saved) await _files.Writer.WriteAsync(f, ct); });
        _ = Task.Run(() => AcceptLoop(ct));
        return Task.CompletedTask;
    }

    internal bool SourceAllowed(IPAddress remote)
    {
        if (IPAddress.IsLoopback(remote)) return true;
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();
        return _allowIps!.Any(a => IPAddress.TryParse(a, out var fixedIp) && fixedIp.Equals(remote));
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (_listener is not null && !ct.IsCancellationRequested && _listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            // A zero timeout only tries to take a slot; the slot is released in the finally block
            // of the handler task.
            if (!await _busy.WaitAsync(0, ct))
            {
                Reply(ctx, HttpStatusCode.ServiceUnavailable);
                continue;
            }
            _ = Task.Run(async () => { try { await Handle(ctx, ct); } finally { _busy.Release(); } });
        }
    }

    private async Task Handle(HttpListenerContext ctx, CancellationToken ct)
    {
        try
        {
            var req = ctx.Request;
            if (!SourceAllowed(req.RemoteEndPoint.Address)) { Reply(ctx, HttpStatusCode.Forbidden); return; }
            if (!req.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase)) { Reply(ctx, HttpStatusCode.MethodNotAllowed); return; }
            // When no key is configured the header is not required.
            if (_key is not null && !CryptoEq(req.Headers["X-QC-Key"] ?? "", _key)) { Reply(ctx, HttpStatusCode.Unauthorized); return; }
            if (req.ContentLength64 > MaxBody) { Reply(ctx, HttpStatusCode.RequestEntityTooLarge); return; }
            // One 30-second budget covers reading the body, writing the file and sending the ack.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            using var buf = new System.IO.MemoryStream();
            var chunk = new byte[16 * 1024]; int n;
            while ((n = await req.InputStream.ReadAsync(chunk.AsMemory(), cts.Token)) > 0)
            {
                buf.Write(chunk, 0, n);
                // Checked after each chunk, so an oversized body is refused at most one 16 KB
                // chunk past the cap.
                if (buf.Length > MaxBody) { Reply(ctx, HttpStatusCode.RequestEntityTooLarge); return; }
            }
            if (buf.Length == 0) { Reply(ctx, HttpStatusCode.BadRequest); return; }
            // The UTC timestamp prefix makes a plain sort of the names follow arrival order, and
            // the GUID keeps names unique within the same millisecond.
            var file = Path.Combine(_inbox, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.xml");
            // Written as .tmp, flushed to disk, then renamed, so the "*.xml" scan in OpenAsync
            // never picks up a partly written message.
            using (var fs = new FileStream(file + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { buf.Position = 0; await buf.CopyToAsync(fs, cts.Token); fs.Flush(true); }
            File.Move(file + ".tmp", file);
            // bounded wait for queue space; under storm, refuse with 503 rather than
            // ack something that was not queued
            bool queued;
            try { using var w = CancellationTokenSource.CreateLinkedTokenSource(ct); w.CancelAfter(TimeSpan.FromSeconds(10)); await _files.Writer.WriteAsync(file, w.Token); queued = true; }
            catch { queued = false; }
            // The file is deleted because the sender got 503 and may resend; otherwise a later
            // OpenAsync would queue it a second time.
            if (!queued) { try { File.Delete(file); } catch { } Reply(ctx, HttpStatusCode.ServiceUnavailable); return; }
            ctx.Response.StatusCode = (int)HttpStatusCode.Accepted;
            var ack = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><ack status=\"accepted\"/>");
            await ctx.Response.OutputStream.WriteAsync(ack, cts.Token);
            ctx.Response.Close();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "POCT1 HTTP request handling failed");
            Reply(ctx, HttpStatusCode.InternalServerError);
        }
    }

    /// <summary>
    /// FixedTimeEquals returns false for byte arrays of different lengths.
    /// </summary>
    private static bool CryptoEq(string a, string b)
        => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));

    private static void Reply(HttpListenerContext ctx, HttpStatusCode code)
    {
        // Errors are ignored because the response may already be closed or the client may be gone.
        try { ctx.Response.StatusCode = (int)code; ctx.Response.Close(); } catch { }
    }

    public async IAsyncEnumerable<string> ReadMessagesAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var f in _files.Reader.ReadAllAsync(ct))
        {
            string xml;
            // An unreadable file is skipped but stays on disk, so the next OpenAsync queues it
            // again.
            try { xml = await File.ReadAllTextAsync(f, ct); }
            catch { continue; }
            yield return xml;
            // Runs only when the consumer asks for the next item, so a message whose processing
            // stops early stays on disk for recovery.
            try { File.Delete(f); } catch { }
        }
    }

    public ValueTask DisposeAsync()
    {
        try { _listener?.Stop(); _listener?.Close(); } catch { }
        _listener = null;
        // Completing the writer lets ReadAllAsync end once the already queued paths are read.
        _files.Writer.TryComplete();
        return ValueTask.CompletedTask;
    }
}
