// ============================================================================
// Hl7MllpTransport.cs - HL7 v2 over MLLP listener (Minimal Lower Layer Protocol
// framing for HL7-native analyzers).
// MLLP: 0x0B <payload> 0x1C 0x0D ; receiver replies ACK the same way.
// ============================================================================
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace ZalmeVel.Service.Transports;

/// <summary>
/// Listens on one TCP port for MLLP-framed HL7 v2 messages and serves one accepted connection at a
/// time. It acknowledges each message as it is read, and WriteAsync sends on whichever connection
/// is current.
/// </summary>
public sealed class Hl7MllpTransport : IBidirectionalTransport
{
    /// <summary>
    /// These are the framing bytes: a frame is SOB, then the payload, then EOB followed by CR.
    /// </summary>
    private const byte SOB = 0x0B, EOB = 0x1C, CR = 0x0D;
    private readonly int _port;
    private readonly ILogger _log;
    private TcpListener? _listener;
    /// <summary>
    /// Set while a connection is being read and cleared when it ends; WriteAsync uses it to find
    /// the target stream.
    /// </summary>
    private NetworkStream? _activeStream;
    /// <summary>
    /// Serializes writes so an ACK and an outbound message never interleave their bytes on the
    /// stream.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public Hl7MllpTransport(int port, ILogger log) { _port = port; _log = log; }
    public string Description => $"HL7v2/MLLP :{_port}";

    /// <summary>
    /// Must run before ReadMessagesAsync, which throws while the listener is null; IPAddress.Any
    /// binds every local interface.
    /// </summary>
    public Task OpenAsync(CancellationToken ct)
    {
        _listener = new TcpListener(IPAddress.Any, _port);
        _listener.Start();
        _log.LogInformation("HL7 MLLP listener bound to :{Port}", _port);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Accepts a client and yields its messages until it disconnects, then loops to accept the next
    /// one; cancellation while waiting for a connection ends the sequence without an exception.
    /// </summary>
    public async IAsyncEnumerable<string> ReadMessagesAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (_listener is null) throw new InvalidOperationException("OpenAsync first");
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { yield break; }
            _log.LogInformation("HL7 MLLP analyzer connected from {Remote}", client.Client.RemoteEndPoint);
            using var _ = client;
            var stream = client.GetStream();
            _activeStream = stream;
            // The finally clears the active stream, so after a disconnect WriteAsync throws
            // instead of writing to a closed connection.
            try
            {
                await foreach (var msg in ReadFromStreamAsync(stream, ct))
                {
                    if (ct.IsCancellationRequested) break;
                    // The ACK is written before the message is yielded, so the analyzer is
                    // acknowledged however long the consumer takes.
                    await SendAckAsync(stream, msg, ct);
                    yield return msg;
                }
            }
            finally { _activeStream = null; }
            if (ct.IsCancellationRequested) break;
        }
    }

    /// <summary>
    /// Scans bytes as a small state machine: SOB resets the buffer and starts a message, bytes
    /// inside a frame are collected, and EOB emits them decoded as UTF-8. Bytes outside a frame are
    /// dropped, and a read exception or a zero-byte read ends the sequence.
    /// </summary>
    private async IAsyncEnumerable<string> ReadFromStreamAsync(NetworkStream stream, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Read from a long-lived stream and extract MLLP-framed messages: 0x0B ... 0x1C 0x0D
        byte[] buf = new byte[4096];
        var accum = new MemoryStream();
        bool inMessage = false;
        while (!ct.IsCancellationRequested)
        {
            int n;
            try { n = await stream.ReadAsync(buf, ct); }
            catch (Exception ex) { _log.LogInformation(ex, "MLLP stream ended"); break; }
            if (n == 0) break;
            for (var i = 0; i < n; i++)
            {
                byte b = buf[i];
                // A new SOB discards any partial message, so an unterminated frame followed by a
                // fresh one loses the first.
                if (b == SOB) { inMessage = true; accum.SetLength(0); continue; }
                if (b == EOB)
                {
                    // The CR is skipped only when it sits in the same buffer; otherwise it arrives
                    // after inMessage is cleared and is dropped.
                    if (i + 1 < n && buf[i + 1] == CR) i++; // skip CR
                    // An empty frame, SOB directly followed by EOB, yields nothing.
                    if (accum.Length > 0)
                    {
                        var payload = System.Text.Encoding.UTF8.GetString(accum.ToArray());
                        accum.SetLength(0);
                        inMessage = false;
                        yield return payload;
                    }
                    continue;
                }
                if (inMessage) accum.WriteByte(b);
            }
        }
    }

    /// <summary>
    /// Builds a fixed AA acknowledgement from the inbound MSH segment, frames it and writes it
    /// under the lock. Write failures are logged rather than thrown, so a failed ACK does not stop
    /// reading.
    /// </summary>
    private async Task SendAckAsync(NetworkStream stream, string inbound, CancellationToken ct)
    {
        // Build a minimal HL7 v2 ACK preserving control ID
        string firstSeg = inbound.Split('\r').FirstOrDefault() ?? "";
        string[] fields = firstSeg.Split('|');
        // For "MSH|^~\&|A|B|C|D|T||ORU^R01|42|P|2.5" index 9 is "42", which is echoed in both
        // MSH-10 and MSA-2; a segment with fewer than ten fields gives "UNK".
        string ctlId = fields.Length > 9 ? fields[9] : "UNK";
        // UTC timestamp at second precision, in HL7 TS form.
        string tstamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        string ack = $"MSH|^~\\&|TALVAVIO|AGENT|ANALYZER|LAB|{tstamp}||ACK|{ctlId}|P|2.5\rMSA|AA|{ctlId}\r";
        var framed = new List<byte> { SOB };
        framed.AddRange(System.Text.Encoding.UTF8.GetBytes(ack));
        framed.Add(EOB);
        framed.Add(CR);
        // The ACK takes the write lock, so it never interleaves with a WriteAsync from another thread.
        try { await _writeLock.WaitAsync(ct); try { await stream.WriteAsync(framed.ToArray().AsMemory(), ct); } finally { _writeLock.Release(); } }
        catch (Exception ex) { _log.LogWarning(ex, "Failed to write MLLP ACK"); }
    }

    public async Task WriteAsync(string framedMessage, CancellationToken ct)
    {
        var stream = _activeStream ?? throw new InvalidOperationException("No active analyzer connection on this MLLP transport");
        var content = System.Text.Encoding.UTF8.GetBytes(framedMessage);
        var wire = content;
        // The caller hands over a framed message; only one that does not start with SOB is framed here.
        if (content.Length == 0 || content[0] != SOB)
        {
            // A 5-byte message becomes 8 bytes: SOB at 0, content at 1 to 5, EOB at 6, CR at 7.
            // Content that already starts with SOB is sent as given, with its ending unchecked.
            wire = new byte[content.Length + 3];
            wire[0] = SOB;
            Buffer.BlockCopy(content, 0, wire, 1, content.Length);
            wire[^2] = EOB;
            wire[^1] = CR;
        }
        await _writeLock.WaitAsync(ct);
        try
        {
            await stream.WriteAsync(wire.AsMemory(), ct);
            await stream.FlushAsync(ct);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Stops the listener and disposes the lock; an accepted client is disposed by the using in the
    /// read loop, not here.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _writeLock.Dispose();
        return ValueTask.CompletedTask;
    }
}
