using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ZalmeVel.Service.Transports;

/// <summary>
/// ASTM E1381-91 (low-level) + E1394-97 (records) over TCP — one analyzer connection at a time,
/// with the byte-level control characters (ENQ/ACK/STX/ETX/ETB/NAK/EOT) handled here. Frames with
/// a valid checksum are ACKed and collected; the collected text is yielded on EOT.
/// </summary>
public sealed class AstmTcpTransport : IBidirectionalTransport
{
    private const byte ENQ = 0x05, ACK = 0x06, NAK = 0x15, STX = 0x02, ETX = 0x03, ETB = 0x17, EOT = 0x04;
    // E1381: a frame carries the frame number plus at most 240 text characters between STX and ETX/ETB.
    private const int MaxFrameContent = 241;
    private readonly int _port;
    private readonly ILogger _log;
    private TcpListener? _listener;
    private NetworkStream? _activeStream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public AstmTcpTransport(int port, ILogger log) { _port = port; _log = log; }

    public string Description => $"ASTM/TCP :{_port}";

    public Task OpenAsync(CancellationToken ct)
    {
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        _log.LogInformation("ASTM TCP listener bound to :{Port}", _port);
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<string> ReadMessagesAsync([EnumeratorCancellation] CancellationToken ct)
    {
        if (_listener is null) throw new InvalidOperationException("OpenAsync first");
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { yield break; }
            catch (Exception ex) { _log.LogWarning(ex, "AcceptTcpClientAsync failed"); await Task.Delay(TimeSpan.FromSeconds(1), ct); continue; }

            _log.LogInformation("ASTM TCP analyzer connected from {Remote}", client.Client.RemoteEndPoint);
            using (client)
            {
                var stream = client.GetStream();
                // Exposed so the public WriteAsync can reach the connection that is currently
                // open; it is cleared before the stream is disposed.
                _activeStream = stream;
                try
                {
                    await foreach (var msg in ReadFromStreamAsync(stream, ct)) yield return msg;
                }
                finally
                {
                    _activeStream = null;
                    await stream.DisposeAsync();
                }
            }
        }
    }

    /// <summary>Pulls complete records out of the byte stream, handling the E1381 link protocol.</summary>
    private async IAsyncEnumerable<string> ReadFromStreamAsync(NetworkStream stream, [EnumeratorCancellation] CancellationToken ct)
    {
        var pendingRecord = new StringBuilder();
        var frame = new MemoryStream();
        bool inFrame = false;
        bool frameTooLong = false;
        var b1 = new byte[1];

        while (!ct.IsCancellationRequested)
        {
            int n;
            try { n = await stream.ReadAsync(b1, ct); }
            catch (Exception ex) { _log.LogInformation(ex, "ASTM TCP read ended"); break; }
            if (n == 0) break; // connection closed

            byte b = b1[0];
            switch (b)
            {
                case ENQ:
                    // Analyzer wants to send — ACK back and wait for the first frame.
                    await WriteAsync(stream, ACK, ct);
                    // Each ENQ starts a new transfer, so any text collected from an earlier
                    // transfer that never reached EOT is discarded here.
                    pendingRecord.Clear();
                    break;

                case STX:
                    inFrame = true;
                    frameTooLong = false;
                    frame.SetLength(0);
                    break;

                case ETX:
                case ETB:
                {
                    // An ETX or ETB that arrives outside a frame is ignored, and no checksum bytes
                    // are consumed for it.
                    if (!inFrame) break;
                    // The two checksum characters are read even if the connection closes, in which
                    // case a missing byte becomes 0 and the comparison then fails. A connection that
                    // fails here ends like one that fails at any other read.
                    byte c1, c2;
                    try
                    {
                        c1 = (byte)(await ReadOneAsync(stream, ct)).GetValueOrDefault();
                        c2 = (byte)(await ReadOneAsync(stream, ct)).GetValueOrDefault();
                        _ = await ReadOneAsync(stream, ct); _ = await ReadOneAsync(stream, ct); // discard CR LF
                    }
                    catch (Exception ex) { _log.LogInformation(ex, "ASTM TCP read ended"); yield break; }
                    var bytes = frame.ToArray();
                    // The frame buffer still holds the frame-number byte, so the sum includes it
                    // as the checksum rule requires; an empty frame (STX directly followed by ETX)
                    // is rejected before the sum is taken.
                    bool ok = !frameTooLong && bytes.Length > 0 && ValidateCrc(bytes, b == ETX, c1, c2);
                    if (ok)
                    {
                        // Index 0 is the frame number, so only the text after it is kept; an ETX
                        // frame's text is terminated with CR (when it does not end with one already)
                        // so that records stay separated once the frames are joined, while an ETB
                        // frame's record goes on in the next frame.
                        pendingRecord.Append(Encoding.ASCII.GetString(bytes, 1, bytes.Length - 1)); // skip frame-no byte
                        if (b == ETX && bytes[^1] != (byte)'\r') pendingRecord.Append('\r');
                        await WriteAsync(stream, ACK, ct);
                    }
                    else
                    {
                        await WriteAsync(stream, NAK, ct);
                    }
                    inFrame = false;
                    frameTooLong = false;
                    frame.SetLength(0);
                    break;
                }

                case EOT:
                    // An EOT with no accepted frame yields nothing, so the caller never receives
                    // an empty record.
                    if (pendingRecord.Length > 0)
                    {
                        var record = pendingRecord.ToString();
                        pendingRecord.Clear();
                        yield return record;
                    }
                    break;

                default:
                    if (inFrame)
                    {
                        // Bytes beyond the limit are dropped but the frame is marked, so an
                        // oversized frame is NAKed at its end rather than being accepted as
                        // truncated.
                        if (frame.Length < MaxFrameContent) frame.WriteByte(b);
                        else frameTooLong = true;
                    }
                    break;
            }
        }
    }

    private static async Task<int?> ReadOneAsync(NetworkStream stream, CancellationToken ct)
    {
        var one = new byte[1];
        int n = await stream.ReadAsync(one, ct);
        return n == 0 ? null : one[0];
    }

    // The read loop's ACK and NAK bytes take the same lock as whole messages, so neither splits the other.
    private async Task WriteAsync(NetworkStream s, byte b, CancellationToken ct)
    { await _writeLock.WaitAsync(ct); try { await s.WriteAsync(new[] { b }, ct); } finally { _writeLock.Release(); } }

    private static bool ValidateCrc(byte[] frameBytes, bool endedWithEtx, byte c1, byte c2)
    {
        // Frame = (frame#) + data…  checksum covers everything after STX up to and including ETX/ETB.
        int sum = 0;
        foreach (var b in frameBytes) sum += b;
        sum += endedWithEtx ? ETX : ETB;
        // The sum is reduced to its low byte and written as two hex digits, so a sum of 0x1A3
        // becomes "A3"; the comparison ignores case.
        var computed = (sum & 0xFF).ToString("X2");
        var received = $"{(char)c1}{(char)c2}";
        return string.Equals(computed, received, StringComparison.OrdinalIgnoreCase);
    }

    public async Task WriteAsync(string framedMessage, CancellationToken ct)
    {
        // Fails when no analyzer is connected; messages are not queued for a later connection.
        var stream = _activeStream ?? throw new InvalidOperationException("No active analyzer connection on this TCP transport");
        var bytes = Encoding.ASCII.GetBytes(framedMessage);
        // The lock keeps whole messages from interleaving when callers write at the same time, and
        // the ACK and NAK bytes written by the read loop take it too.
        await _writeLock.WaitAsync(ct);
        try
        {
            await stream.WriteAsync(bytes, ct);
            await stream.FlushAsync(ct);
        }
        finally { _writeLock.Release(); }
    }

    public ValueTask DisposeAsync()
    {
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _writeLock.Dispose();
        return ValueTask.CompletedTask;
    }
}
