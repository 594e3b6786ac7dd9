using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace ZalmeVel.Service.Transports;

/// <summary>
/// Connects to the sidecar's WSS endpoint, authenticates with a token sent in the first frame,
/// then exchanges HL7 v2 frames over the WebSocket.
/// </summary>
public sealed class MllpOverWssTransport : ITransport, IAsyncDisposable
{
    private const byte SOB = 0x0B;
    private const byte EOB = 0x1C;

    private readonly Uri _wssUri;
    private readonly string _token;
    private readonly long _connectionId;
    private readonly ILogger _log;
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _runCts;
    private Task? _runTask;
    /// <summary>
    /// The channel is unbounded, so a slow reader never stalls the socket receive loop.
    /// SingleReader matches the single consumer in ReadMessagesAsync.
    /// </summary>
    private readonly Channel<string> _inbound = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// This allows only one SendAsync on the socket at a time, even when several callers send at
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public MllpOverWssTransport(string wssUri, string token, long connectionId, ILogger log)
    {
        _wssUri = new Uri(wssUri);
        _token = token;
        _connectionId = connectionId;
        _log = log;
    }

    public string Description => $"MLLP/WSS {_wssUri.Host}{_wssUri.AbsolutePath} conn={_connectionId}";

    public Task OpenAsync(CancellationToken ct)
    {
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This returns before any connection exists. Connecting and auth happen in the background
        // loop.
        _runTask = Task.Run(() => RunLoop(_runCts.Token));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reconnect loop: opens the WSS socket, authenticates, reads frames into _inbound.
    /// On disconnect, retries with exponential backoff until ct fires.
    /// </summary>
    private async Task RunLoop(CancellationToken ct)
    {
        int backoffMs = 1000;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                _ws = new ClientWebSocket();
                _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                _log.LogInformation("Connecting to {Uri}", _wssUri);
                await _ws.ConnectAsync(_wssUri, ct);

                // First frame is JSON {token, connection_id}.
                var auth = JsonSerializer.Serialize(new { token = _token, connection_id = _connectionId });
                await _ws.SendAsync(Encoding.UTF8.GetBytes(auth), WebSocketMessageType.Text, true, ct);

                // Expect a JSON {"status":"auth_ok", ...} reply
                var msg = await ReceiveTextAsync(ct);
                using (var doc = JsonDocument.Parse(msg))
                {
                    var status = doc.RootElement.GetProperty("status").GetString();
                    if (status != "auth_ok")
                    {
                        _log.LogError("WSS auth failed: {Resp}", msg);
                        await _ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "auth", ct);
                        await Task.Delay(backoffMs, ct);
                        // The delay doubles each time and is capped at 60 s: 1, 2, 4, 8, 16, 32,
                        // then 60 s.
                        backoffMs = Math.Min(backoffMs * 2, 60_000);
                        // This skips the shared delay at the bottom of the loop, because the delay
                        // was already taken just above. The finally block still disposes the
                        // socket.
                        continue;
                    }
                }
                _log.LogInformation("WSS auth ok, conn={Conn}", _connectionId);
                // Backoff resets only after a successful auth, so repeated auth failures keep
                // growing the delay.
                backoffMs = 1000;

                // Read frames until the socket dies.
                var buf = new byte[65536];
                while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
                {
                    var msgIn = await ReceiveOneAsync(buf, ct);
                    // Null means the peer sent a close frame. Breaking out leads to a reconnect.
                    if (msgIn is null) break;
                    // Empty messages are never queued.
                    if (msgIn.Length == 0) continue;
                    await _inbound.Writer.WriteAsync(msgIn, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the only way the loop ends. Every other exception leads to a
                // reconnect.
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning("WSS link error: {Msg}", ex.Message);
            }
            finally
            {
                try { _ws?.Dispose(); } catch { }
                // While the link is down _ws is null, so SendMessageAsync throws instead of
                // sending on a dead socket.
                _ws = null;
            }

            if (ct.IsCancellationRequested) break;
            _log.LogInformation("Reconnecting WSS in {Ms}ms", backoffMs);
            try { await Task.Delay(backoffMs, ct); } catch { break; }
            backoffMs = Math.Min(backoffMs * 2, 60_000);
        }
    }

    private async Task<string> ReceiveTextAsync(CancellationToken ct)
    {
        var buf = new byte[8192];
        var sb = new StringBuilder();
        WebSocketReceiveResult r;
        do
        {
            r = await _ws!.ReceiveAsync(buf, ct);
            if (r.MessageType == WebSocketMessageType.Close)
                return "";
            sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
        } while (!r.EndOfMessage);
        return sb.ToString();
    }

    /// <summary>Read one full message, stripping outer SOB/EOB framing if present.</summary>
    private async Task<string?> ReceiveOneAsync(byte[] buf, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await _ws!.ReceiveAsync(buf, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);

        var bytes = ms.ToArray();
        // If we got SOB ... EOB framed bytes, strip them. Else treat the whole frame as the message.
        if (r.MessageType == WebSocketMessageType.Binary && bytes.Length >= 3 && bytes[0] == SOB)
        {
            // The payload runs from just after SOB up to, but not including, the first EOB.
            // Everything after it, such as the trailing CR, is dropped. For example, 0B 41 42 1C
            // 0D gives eob=3 and returns "AB".
            var eob = Array.IndexOf(bytes, EOB);
            if (eob > 0)
                return Encoding.UTF8.GetString(bytes, 1, eob - 1);
        }
        // Binary and text frames are decoded as UTF-8, so accented names survive; a text frame
        // keeps any SOB/EOB bytes it carries.
        return Encoding.UTF8.GetString(bytes);
    }

    public async IAsyncEnumerable<string> ReadMessagesAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var msg in _inbound.Reader.ReadAllAsync(ct))
            yield return msg;
    }

    public async Task SendMessageAsync(string framedMessage, CancellationToken ct)
    {
        if (_ws is null || _ws.State != WebSocketState.Open)
            throw new InvalidOperationException("WSS not connected");

        // HL7 v2 inside MLLP framing: outer SOB/EOB wrapping each message.
        var inner = framedMessage;
        // A message is wrapped only when it does not already start with SOB. An empty string is
        // sent unchanged. For example, "MSH|..." becomes "\x0BMSH|...\x1C\r".
        if (!string.IsNullOrEmpty(inner) && (byte)inner[0] != SOB)
            inner = ((char)SOB) + inner + ((char)EOB) + "\r";

        await _writeLock.WaitAsync(ct);
        try
        {
            // The receive loop may have dropped the link while this call waited for the lock.
            await (_ws ?? throw new InvalidOperationException("WSS not connected")).SendAsync(Encoding.ASCII.GetBytes(inner), WebSocketMessageType.Binary, true, ct);
        }
        finally { _writeLock.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        try { _runCts?.Cancel(); } catch { }
        try
        {
            if (_ws?.State == WebSocketState.Open)
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "shutdown", CancellationToken.None);
        }
        catch { }
        try { _ws?.Dispose(); } catch { }
        // Cancel first, then wait for the loop to exit before the lock and channel are torn down.
        try { if (_runTask is not null) await _runTask; } catch { }
        _writeLock.Dispose();
        // Completing the writer ends ReadAllAsync, so readers finish instead of waiting forever.
        _inbound.Writer.TryComplete();
    }
}
