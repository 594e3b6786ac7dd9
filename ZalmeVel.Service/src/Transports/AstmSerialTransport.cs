using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;

namespace ZalmeVel.Service.Transports;

/// <summary>
/// Silex USB-to-serial listener speaking ASTM E1381/E1394 framing.
/// Instruments like the DxC 700AU arrive here via the Silex → USB → COM port.
///
/// Wire protocol (after Silex bridges USB to COM):
///   - Sender init:  ENQ (0x05)
///   - Listener ack: ACK (0x06)
///   - Frame:        STX · frame# · DATA · [ETB|ETX] · CRC1 · CRC2 · CR · LF
///   - Listener ack each frame: ACK or NAK (0x15 → resend)
///   - End of message: EOT (0x04)
///
/// Each frame's payload starts with a record-type letter (H = header,
/// P = patient, O = order, R = result, M = QC, L = terminator). We accumulate
/// payloads between EOT and ship them up as one logical message, CR-separated.
///
/// CRC: ASCII HEX of (sum of all bytes from frame# through terminator,
/// exclusive of STX) mod 256. On mismatch the frame is dropped, a warning
/// is logged and NAK is sent so the instrument resends it.
/// </summary>
public sealed class AstmSerialTransport : IBidirectionalTransport
{
    private const byte ENQ = 0x05;
    private const byte ACK = 0x06;
    private const byte NAK = 0x15;
    private const byte STX = 0x02;
    private const byte ETX = 0x03;
    private const byte ETB = 0x17;
    private const byte EOT = 0x04;
    private const byte CR = 0x0D;
    private const byte LF = 0x0A;

    private readonly string _portName;
    private readonly int _baudRate;
    private readonly Microsoft.Extensions.Logging.ILogger _log;
    private SerialPort? _port;

    public AstmSerialTransport(string portName, int baudRate, Microsoft.Extensions.Logging.ILogger log)
    {
        _portName = portName;
        _baudRate = baudRate;
        _log = log;
    }

    public string Description => $"ASTM/serial {_portName}@{_baudRate}";

    public Task OpenAsync(CancellationToken ct)
    {
        _port = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One)
        {
            ReadTimeout = 5000,
            WriteTimeout = 5000,
            // Handshake is set explicitly to None so that writes of ACK/NAK
            // are not held back by hardware flow control on the bridge.
            Handshake = Handshake.None,
            DtrEnable = true,
            RtsEnable = true,
        };
        _port.Open();
        _log.LogInformation("ASTM serial port {Port} opened at {Baud}", _portName, _baudRate);
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<string> ReadMessagesAsync([EnumeratorCancellation] CancellationToken ct)
    {
        // Single-loop state machine over raw control bytes + framed records.
        // Not a request/response — we just read until we get EOT, emit, repeat.
        if (_port is null) throw new InvalidOperationException("OpenAsync must be called first.");

        var working = new StringBuilder();
        var buf = new MemoryStream();
        var inFrame = false;

        while (!ct.IsCancellationRequested)
        {
            int b;
            try
            {
                b = _port.ReadByte();
            }
            catch (TimeoutException)
            {
                // A read timeout is normal idle time. Looping back means cancellation is checked
                // at least every ReadTimeout (5 s).
                continue;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Serial read failed; reopening the port in 1s");
                // A closed or unplugged port does not come back by itself, so it is opened afresh;
                // when that fails the error ends the enumeration and reaches the caller.
                try { _port.Close(); } catch { }
                // Passing ct means cancellation during the back-off throws
                // OperationCanceledException out of the enumeration.
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
                await OpenAsync(ct);
                continue;
            }

            switch (b)
            {
                case ENQ:
                    // Start of new transmission — send ACK and reset state.
                    Write(ACK);
                    // ENQ throws away any records gathered since the last EOT, so a transmission
                    // that never ended is not merged into the next one.
                    working.Clear();
                    break;

                case STX:
                    inFrame = true;
                    // The buffer is reused across frames. Truncating it on each STX drops any
                    // partial frame that never reached a terminator.
                    buf.SetLength(0);
                    break;

                case ETX:
                case ETB:
                    if (!inFrame) break;
                    // CRC is 2 ASCII hex bytes after the terminator. When they or the CR LF do not
                    // arrive, only this frame is dropped; the analyzer sends it again.
                    byte c1, c2;
                    try
                    {
                        c1 = (byte)_port.ReadByte();
                        c2 = (byte)_port.ReadByte();
                        _ = _port.ReadByte(); // CR — ignored, we trust the framing
                        _ = _port.ReadByte(); // LF
                    }
                    catch (Exception ex) { _log.LogWarning(ex, "ASTM frame end not read; frame dropped"); inFrame = false; break; }

                    var frameBytes = buf.ToArray();
                    var ok = ValidateCrc(frameBytes, b == ETX, c1, c2);
                    if (ok)
                    {
                        // Strip frame# (first byte) and accumulate the payload.
                        working.Append(Encoding.ASCII.GetString(frameBytes, 1, frameBytes.Length - 1));
                        // Each accepted ETX frame ends with CR (added when the frame text lacks it), so
                        // the emitted message is a CR-separated list of records; after ETB the record
                        // goes on in the next frame.
                        if (b == ETX && frameBytes[^1] != CR) working.Append('\r');
                        Write(ACK);
                    }
                    else
                    {
                        _log.LogWarning("Bad ASTM CRC; sending NAK");
                        Write(NAK);
                    }
                    // Clearing inFrame makes the default branch ignore bytes until the next STX,
                    // including stray bytes between frames.
                    inFrame = false;
                    break;

                case EOT:
                    // End of message. Emit everything we buffered.
                    if (working.Length > 0)
                    {
                        var msg = working.ToString();
                        working.Clear();
                        // working is cleared before yielding, so a slow consumer cannot see or
                        // hold records from the next message.
                        yield return msg;
                    }
                    break;

                default:
                    if (inFrame) buf.WriteByte((byte)b);
                    break;
            }
        }
    }

    private void Write(byte b)
    {
        // Errors are logged rather than thrown, so a failed ACK/NAK does not end the read loop.
        try { _port?.BaseStream.WriteByte(b); }
        catch (Exception ex) { _log.LogWarning(ex, "Serial write failed (ACK/NAK)"); }
    }

    /// <summary>
    /// Send a full ASTM message to the analyzer. Caller passes the body in
    /// standard ASTM framing syntax:
    /// <code>
    /// STX · "1" · &lt;H|…&gt;\r · &lt;P|…&gt;\r · ETX · CHK(2 ascii hex) · CR · LF
    /// </code>
    /// We just push the bytes — no per-frame CRC splitting, because in
    /// practice every analyzer we care about is happier with one giant frame
    /// than ASTM's classic 240-byte chunking.
    /// </summary>
    public async Task WriteAsync(string framedMessage, CancellationToken ct)
    {
        if (_port?.BaseStream is null) throw new InvalidOperationException("Serial port not open");
        // Encoding.ASCII replaces characters above 0x7F with '?', so the caller must supply pure
        // ASCII, including the checksum.
        var bytes = Encoding.ASCII.GetBytes(framedMessage);
        await _port.BaseStream.WriteAsync(bytes.AsMemory(), ct);
        // The flush ensures the whole message has been handed to the port before the task
        // completes.
        await _port.BaseStream.FlushAsync(ct);
    }

    private static bool ValidateCrc(byte[] frameBytes, bool endedWithEtx, byte crcAscii1, byte crcAscii2)
    {
        // Sum = frame# + DATA + ETX/ETB
        // (frameBytes excludes STX, the terminator and the CRC.)
        var sum = 0;
        // The sum runs in an int and is masked only at the end. Masking once gives the same result
        // as reducing mod 256 after each byte.
        foreach (var b in frameBytes) sum += b;
        sum += endedWithEtx ? ETX : ETB;
        // Worked example: frame# '1' (0x31) + "H" (0x48) + ETX (0x03) = 0x7C, so the expected
        // checksum is "7C". X2 always yields two uppercase digits, so sums below 0x10 keep their
        // leading zero.
        var expected = (sum & 0xFF).ToString("X2");
        var got = $"{(char)crcAscii1}{(char)crcAscii2}";
        // The comparison ignores case, so lowercase hex from the instrument also matches.
        return string.Equals(expected, got, StringComparison.OrdinalIgnoreCase);
    }

    public ValueTask DisposeAsync()
    {
        try { _port?.Close(); } catch { /* ignore */ }
        _port?.Dispose();
        // Setting _port to null makes later WriteAsync calls throw "not open", and makes Write a
        // no-op.
        _port = null;
        return ValueTask.CompletedTask;
    }
}
