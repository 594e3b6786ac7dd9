using System.IO.Ports;
using System.Text;

namespace ZalmeVel.Service.Tap;

/// <summary>Serial line settings, expressed with the System.IO.Ports enums.</summary>
public sealed record SerialSettings(
    int DataBits,
    Parity Parity,
    StopBits StopBits,
    Handshake Handshake)
{
    /// <summary>Build from settings strings (8N1-style configurable set).</summary>
    public static SerialSettings From(string dataBits, string parity, string stopBits, string handshake)
    {
        int db = int.TryParse(dataBits, out var v) && v is >= 5 and <= 8 ? v : 8;
        Parity p = (parity ?? "none").Trim().ToLowerInvariant() switch
        {
            "even" or "e" => Parity.Even,
            "odd" or "o" => Parity.Odd,
            "mark" or "m" => Parity.Mark,
            "space" or "s" => Parity.Space,
            _ => Parity.None,
        };
        StopBits sb = (stopBits ?? "1").Trim() switch
        {
            "2" => StopBits.Two,
            "1.5" => StopBits.OnePointFive,
            _ => StopBits.One,
        };
        Handshake hs = (handshake ?? "none").Trim().ToLowerInvariant() switch
        {
            "rtscts" or "rts/cts" or "hardware" => Handshake.RequestToSend,
            "xonxoff" or "xon/xoff" or "software" => Handshake.XOnXOff,
            _ => Handshake.None,
        };
        return new SerialSettings(db, p, sb, hs);
    }

    public string Describe() => $"{DataBits}-{Parity.ToString()[0]}-{(StopBits == StopBits.Two ? "2" : StopBits == StopBits.OnePointFive ? "1.5" : "1")}" +
                                (Handshake == Handshake.None ? "" : " " + Handshake);
}

/// <summary>
/// Byte-stream → message framing for the framings an analyzer may use
/// (MLLP, ASTM LIS01-A2, private STX framing, unframed text). Pure logic — no I/O — so it is unit-testable.
/// </summary>
public sealed class TapFramer
{
    public const byte VT = 0x0B, FS = 0x1C, CR = 0x0D, LF = 0x0A, ENQ = 0x05, ACK = 0x06,
                      NAK = 0x15, STX = 0x02, ETX = 0x03, ETB = 0x17, EOT = 0x04;

    /// <summary>
    /// LIS01-A2 receiver timeout. If a device ENQs and then goes silent mid-session, so never
    /// reaches EOT, the parser would otherwise stay inside the ASTM session. After this much
    /// silence the receiver recovers: it closes a pending frame, flushes any partial message
    /// (better one truncated record than none), and returns to idle.
    /// </summary>
    public static readonly TimeSpan AstmReceiverTimeout = TimeSpan.FromSeconds(30);

    /// <summary>What to do with a finished frame.</summary>
    public sealed record Output(string? Protocol, string? Message, byte[]? Reply, bool AckAfterStore = false,
                                byte[]? NakOnFail = null);

    public int ChecksumErrors { get; private set; }
    public int SequenceErrors { get; private set; }
    public int Retransmits { get; private set; }
    public string LastFraming { get; private set; } = "none";

    private readonly bool _hostMode;          // true = tcp_host: we reply with ACK/NAK
    private Mode _mode = Mode.Idle;
    private readonly List<byte> _cur = new();
    private readonly StringBuilder _astmMsg = new();
    private readonly List<byte> _trailer = new();
    private int _trailerLeft;
    private string _frameText = "";
    private int _frameFn = -1, _lastGoodFn = -1;
    private byte _frameEnd;
    private byte[] _frameRaw = System.Array.Empty<byte>();
    private bool _emittedAtLastGood;
    private int _lastGoodMsgLen;
    private DateTime _lastByte = DateTime.UtcNow;
    private int _privSkip;

    public TapFramer(bool hostMode)
    {
        _hostMode = hostMode;
    }

    /// <summary>Feed raw bytes in, get zero or more complete messages out.</summary>
    public List<Output> Feed(ReadOnlySpan<byte> data)
    {
        var outp = new List<Output>();
        _lastByte = DateTime.UtcNow;
        foreach (var b in data)
        {
            switch (_mode)
            {
                case Mode.Idle:
                    if (b == VT) { _cur.Clear(); _mode = Mode.Mllp; LastFraming = "HL7/MLLP"; }
                    else if (b == ENQ)
                    {
                        StartAstmSession();
                        _mode = Mode.AstmFramedBetween;
                        LastFraming = "ASTM/LIS01-A2";
                        if (_hostMode) outp.Add(new Output(null, null, new[] { ACK })); // answer host ENQ
                    }
                    else if (b == STX)
                    {
                        StartAstmSession(); _cur.Clear();          // ASTM data without ENQ
                        _mode = Mode.AstmFrame;
                        LastFraming = "ASTM/LIS01-A2";
                    }
                    else if (b is (byte)'1' or (byte)'H' or (byte)'M') { _cur.Clear(); _cur.Add(b); _mode = b == 'M' ? Mode.Hl7Text : Mode.AstmText; }
                    break;

                case Mode.Mllp:   // HL7 MLLP until FS
                    if (b == FS) { Emit(outp, "hl7v2", Decode(_cur)); _cur.Clear(); _mode = Mode.Idle; }
                    else if (b == VT) _cur.Clear();
                    else _cur.Add(b);
                    break;

                case Mode.AstmFramedBetween:   // session open, awaiting STX / EOT / message
                    if (b == STX) { _cur.Clear(); _mode = Mode.AstmFrame; }
                    else if (b == EOT) { FlushAstm(outp); _mode = Mode.Idle; }
                    else if (b == ENQ)   // a new ENQ inside the open session:
                    {                    // restart the session and answer it in host mode
                        StartAstmSession();
                        if (_hostMode) outp.Add(new Output(null, null, new[] { ACK }));
                    }
                    else if (b == VT)      // MLLP start: end the ASTM message, switch to HL7
                    {
                        FlushAstm(outp); _cur.Clear(); _mode = Mode.Mllp; LastFraming = "HL7/MLLP";
                    }
                    else if (b == 'M')    // unframed HL7 (MSH...) follows
                    {                           // with no ENQ/STX at all
                        FlushAstm(outp);
                        _cur.Clear();
                        _cur.Add(b);
                        _mode = Mode.Hl7Text;
                    }
                    break;

                case Mode.AstmFrame:   // after STX, until ETX/ETB
                    if (_cur.Count >= 32_768)
                    {
                        // Backstop: no ETX/ETB within 32 KiB. Recover an HL7 message embedded in the
                        // bytes if there is one; anything else is dropped as noise.
                        {
                            var dump = Decode(_cur);
                            var hl7m = dump.IndexOf("MSH|", StringComparison.Ordinal);
                            if (hl7m >= 0)   // HL7 inside the dump: treat as framing recovery
                            {
                                Emit(outp, "hl7v2", dump[hl7m..]);
                                LastFraming = "HL7/unframed";
                            }
                            _cur.Clear();
                            _astmMsg.Clear();
                            _mode = Mode.Idle;
                        }
                        break;
                    }
                    if (b == STX && _cur.Count == 0) break;   // drop repeated STX
                    if (b == VT)          // MLLP start without ETX: treat as framing recovery
                    {
                        _cur.Clear(); _astmMsg.Clear();
                        _mode = Mode.Mllp; LastFraming = "HL7/MLLP";
                    }
                    else if (b == 0x1A)   // EOF: device ends with
                    {                     // STX+text+EOF and no terminator — accept it
                        var raw = Decode(_cur);
                        Emit(outp, "raw", raw);
                        _cur.Clear(); _mode = Mode.Idle;
                        LastFraming = "private/STX-EOF";
                        if (_hostMode) outp.Add(new Output(null, null, new[] { ACK }));
                    }
                    else if (b is ETX or ETB)
                    {
                        var body = Decode(_cur);
                        // Before any frame of the session has been accepted, a body that does not
                        // look like an ASTM record is private STX/ETX framing: emit it raw.
                        if (_lastGoodFn < 0 && !LooksAstm(body))
                        { Emit(outp, "raw", body); _astmMsg.Clear(); LastFraming = "private/STX-ETX"; if (_hostMode) outp.Add(new Output(null, null, new[] { ACK })); _privSkip = 0; _mode = Mode.PrivTrailer; break; }
                        _frameFn = body.Length > 0 && body[0] is >= '0' and <= '7' ? body[0] - '0' : -1;
                        _frameRaw = _cur.ToArray();
                        _frameText = _frameFn < 0 ? body : body[1..];
                        _frameEnd = b; _trailer.Clear(); _trailerLeft = 4;
                        _mode = Mode.AstmTrailer;
                    }
                    else if (b == EOT) { FlushAstm(outp); _mode = Mode.Idle; }
                    else _cur.Add(b);
                    break;

                case Mode.AstmTrailer:   // checksum (2 hex) + CR LF
                    if (b == STX)        // next frame began before the trailer finished
                    { CloseFrame(outp); _cur.Clear(); _mode = Mode.AstmFrame; break; }
                    if (b == EOT)        // session ended: close the frame, flush the message
                    { CloseFrame(outp); FlushAstm(outp); _mode = Mode.Idle; break; }
                    if (b != CR && b != LF) _trailer.Add(b);   // CR/LF framing not counted as checksum
                    if (--_trailerLeft > 0 && b != LF) break;  // LF while still short: a short checksum field;
                                                               // close now
                    CloseFrame(outp);
                    _mode = Mode.AstmFramedBetween;
                    break;

                case Mode.PrivTrailer:   // private-framing tail residue (e.g. <CR><LF>)
                    if (b == STX) { _cur.Clear(); _mode = Mode.AstmFrame; break; }   // next frame on the same feed
                    if (b == VT) { _cur.Clear(); _mode = Mode.Mllp; break; }          // HL7 on the same feed
                    if (b == ENQ)   // device ENQ: open an ASTM session
                    {
                        _astmMsg.Clear();
                        _mode = Mode.AstmFramedBetween;
                        if (_hostMode) outp.Add(new Output(null, null, new[] { ACK }));
                        break;
                    }
                    if (++_privSkip >= 6) _mode = Mode.Idle;   // residue consumed; back to idle
                    break;

                case Mode.AstmText:   // unframed ASTM (E1394) until an L| terminator record
                    _cur.Add(b);
                    if (b is CR or LF)   // at each line end, check whether the last record is the terminator
                    {
                        var text = Decode(_cur);
                        var t = text.TrimEnd('\r', '\n');
                        var lastBreak = t.LastIndexOfAny(new[] { '\r', '\n' });
                        var rec = (lastBreak < 0 ? t : t[(lastBreak + 1)..]);   // current record only
                        if (rec.Length < 2) break;
                        if (!rec.StartsWith("L|"))
                        {
                            if (!char.IsDigit(rec[0])) break;
                            if (!rec[1..].StartsWith("L|")) break;
                        }
                        Emit(outp, "astm_e1394", text);
                        _cur.Clear(); _mode = Mode.Idle; LastFraming = "ASTM/unframed";
                    }
                    break;

                case Mode.Hl7Text:   // unframed HL7
                    if (b == VT)   // real MLLP wrapper starts mid-stream
                    {
                        var prior = Decode(_cur);
                        if (prior.StartsWith("MSH")) Emit(outp, "hl7v2", prior);
                        // any other partial text is dropped; the MLLP message follows
                        _cur.Clear(); _mode = Mode.Mllp;
                    }
                    else if (b == FS)
                    {
                        var t = Decode(_cur);
                        if (t.StartsWith("MSH")) Emit(outp, "hl7v2", t);
                        _cur.Clear(); _mode = Mode.Idle; LastFraming = "HL7/MLLP";
                    }
                    else _cur.Add(b);
                    break;
            }
        }
        return outp;
    }

    /// <summary>Call periodically; flushes partial message after <paramref name="gap"/> of silence.</summary>
    public List<Output> FlushIfIdle(TimeSpan gap)
    {
        var outp = new List<Output>();

        // ASTM session open but silent for AstmReceiverTimeout (at once when gap is zero):
        // close a pending frame, flush the partial message and return to idle.
        if (_mode is Mode.AstmFramedBetween or Mode.AstmFrame or Mode.AstmTrailer)
        {
            if (DateTime.UtcNow - _lastByte >= (gap == TimeSpan.Zero ? TimeSpan.Zero : AstmReceiverTimeout))
            {
                if (_mode == Mode.AstmTrailer) CloseFrame(outp);   // same rule as the EOT path
                FlushAstm(outp);
                _cur.Clear();
                _mode = Mode.Idle; return outp;
            }
        }

        if (DateTime.UtcNow - _lastByte < gap) return outp;

        // Unframed stream with no terminator: don't wait forever.
        if (_mode == Mode.Hl7Text && _cur.Count > 0)
        {
            var t = Decode(_cur);
            if (t.StartsWith("MSH")) { Emit(outp, "hl7v2", t); LastFraming = "HL7/unframed"; }
            _cur.Clear(); _mode = Mode.Idle;
        }
        else if (_mode == Mode.AstmText && _cur.Count > 0)
        {
            var t = Decode(_cur);
            if (t.Contains("H|")) { Emit(outp, "astm_e1394", t); LastFraming = "ASTM/unframed"; }
            _cur.Clear(); _mode = Mode.Idle;
        }
        return outp;
    }

    private void StartAstmSession()
    {
        _astmMsg.Clear();
        _lastGoodFn = -1; _lastGoodMsgLen = 0;
        _emittedAtLastGood = false;
    }

    /// <summary>Derive an ASTM frame checksum.</summary>
    /// <remarks>
    /// The checksum is the 8-bit sum — modulo 256 — of the frame number, the frame text and the
    /// frame end byte (ETX or ETB), written as two uppercase hex digits. The STX before the frame
    /// and the CR LF after the checksum are not included.
    /// </remarks>
    public static string AstmChecksum(ReadOnlySpan<byte> fnAndText, byte end)
    {
        int sum = end;   // ETX (03) or ETB (17) — the frame_end_indicator
        foreach (var b in fnAndText) sum += b;   // frame_number & frame_text
        return (sum & 0xFF).ToString("X2");
    }

    private void CloseFrame(List<Output> outp)
    {
        var received = Encoding.ASCII.GetString(_trailer.ToArray()).Trim().ToUpperInvariant();
        var calc = AstmChecksum(_frameRaw, _frameEnd);
        bool checksumOk = received.Length < 2 || received[..2] == calc;   // missing field tolerated
        if (!checksumOk)
        {
            ChecksumErrors++;
            if (_hostMode) outp.Add(new Output(null, null, new[] { NAK }));
            return;
        }

        if (_frameFn >= 0 && _lastGoodFn >= 0 && _frameFn == _lastGoodFn && _emittedAtLastGood)
        {
            Retransmits++;
            if (_hostMode) outp.Add(new Output(null, null, new[] { ACK }));
            return;
        }
        if (_frameFn >= 0 && _lastGoodFn >= 0 && _frameFn == _lastGoodFn)
        {
            Retransmits++;
            _astmMsg.Length = _lastGoodMsgLen;
        }
        else if (_frameFn >= 0 && _lastGoodFn >= 0 && _frameFn != (_lastGoodFn + 1) % 8)
        {
            // Out-of-sequence frame: rejected with NAK in host mode; a passive tap keeps it.
            SequenceErrors++;
            if (_hostMode) { outp.Add(new Output(null, null, new[] { NAK })); return; }
        }
        _lastGoodMsgLen = _astmMsg.Length;
        _astmMsg.Append(_frameText);
        // An ETX frame ends a record: make sure the record ends with CR.
        if (_frameEnd == ETX && _frameText.Length > 0 && _frameText[^1] != '\r') _astmMsg.Append('\r');
        _lastGoodFn = _frameFn;
        _emittedAtLastGood = false;

        if (_frameEnd == ETX && EndsWithTerminator(_astmMsg))
        {
            var full = _astmMsg.ToString().Trim('\0');
            _astmMsg.Clear(); _lastGoodMsgLen = 0;
            _emittedAtLastGood = true;
            if (full.Trim().Length > 0)   // never land an empty/whitespace "record"
            {
                // Host mode: the ACK goes out only after the message is stored; a failed store NAKs.
                outp.Add(new Output("astm_e1394", full, _hostMode ? new[] { ACK } : null,
                    AckAfterStore: _hostMode, NakOnFail: _hostMode ? new[] { NAK } : null));
                return;
            }
        }
        if (_hostMode) outp.Add(new Output(null, null, new[] { ACK })); // host per-frame ACK
    }

    /// <summary>True once the *current* (last line-break-delimited) record is the `L|` terminator.</summary>
    /// <remarks>
    /// Only the last record is checked; a leading frame-number digit is skipped.
    /// </remarks>
    private static bool EndsWithTerminator(StringBuilder sb)
    {
        var t = sb.ToString().TrimEnd('\r', '\n');
        var last = t.LastIndexOfAny(new[] { '\r', '\n' });
        var rec = last < 0 ? t : t[(last + 1)..];
        if (rec.Length > 0 && char.IsDigit(rec[0])) rec = rec[1..];
        return rec.StartsWith("L|");
    }

    /// <summary>True when the body starts (after an optional frame-number digit) with an ASTM record type and '|'.</summary>
    private static bool LooksAstm(string body)
    {
        var t = body.TrimStart();
        if (t.Length > 0 && char.IsDigit(t[0])) t = t[1..];
        return t.Length > 1 && t[1] == '|' && "HPOQRCLMS".Contains(t[0]);
    }

    /// <summary>Emit whatever has accumulated and reset the frame-sequence state.</summary>
    private void FlushAstm(List<Output> outp)
    {
        if (_astmMsg.Length > 0) Emit(outp, "astm_e1394", _astmMsg.ToString());
        _astmMsg.Clear();
        _lastGoodFn = -1; _lastGoodMsgLen = 0;   // next session starts at frame 0
        _emittedAtLastGood = false;
    }

    private void Emit(List<Output> outp, string proto, string msg)
    {
        msg = msg.Trim('\0');
        if (msg.Trim().Length == 0) return;   // never land a blank record downstream
        byte[]? reply = null;
        if (_hostMode && proto == "hl7v2") reply = BuildHl7Ack(msg);
        outp.Add(new Output(proto, msg, reply, AckAfterStore: reply != null, NakOnFail: null));   // message ACK after store
    }

    private static string Decode(List<byte> bytes)
    {
        var arr = bytes.ToArray();
        try { return new UTF8Encoding(false, true).GetString(arr); }
        catch { return Encoding.Latin1.GetString(arr); }
    }

    /// <summary>Minimal HL7 ACK addressed back to the sender (tcp_host mode only).</summary>
    public static byte[] BuildHl7Ack(string inbound)
    {
        var first = inbound.Split('\r', '\n')[0];
        var fieldSep = first.Length > 3 ? first[3] : '|';
        var f = first.Split(fieldSep);
        string F(int i) => i < f.Length ? f[i] : "";
        // Echo the sender's encoding characters.
        var enc = F(1).Length > 0 ? F(1) : "^~\\&";
        var ctrl = F(9);
        var pid = F(10).Length > 0 ? F(10) : "P";
        var ver = F(11).Length > 0 ? F(11) : "2.3.1";
        var ts = DateTime.Now.ToString("yyyyMMddHHmmss");
        var evt = F(8).Contains('^') ? F(8).Split('^')[1] : "R01";
        var ack = $"MSH{fieldSep}{enc}{fieldSep}TALVAVIO{fieldSep}AGENT{fieldSep}{F(2)}{fieldSep}{F(3)}{fieldSep}{ts}{fieldSep}{fieldSep}ACK^{evt}{fieldSep}{ctrl}{fieldSep}{pid}{fieldSep}{ver}\rMSA{fieldSep}AA{fieldSep}{ctrl}\r";
        var body = Encoding.UTF8.GetBytes(ack);
        var framed = new byte[body.Length + 3];
        framed[0] = VT; System.Buffer.BlockCopy(body, 0, framed, 1, body.Length);
        framed[framed.Length - 2] = FS; framed[framed.Length - 1] = CR;
        return framed;
    }

    private enum Mode
    {
        Idle,
        Mllp,
        AstmFramedBetween,
        AstmFrame,
        AstmTrailer,
        AstmText,
        Hl7Text,
        PrivTrailer,
    }
}
