using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace ZalmeVel.Service.Tap;

/// <summary>
/// Pass-through / receiver for ONE analyzer connection — the analyzer's native TCP or
/// serial protocol, unchanged.
/// Either way the byte stream is deframed ON THIS PC:
///   * forward raw frames straight on to the LIS, and/or
///   * decode results and upload them to your cloud.
/// With no LIS configured we act as the host for the session and answer what the analyzer sends.
/// </summary>
public sealed class PassthroughWorker : IAsyncDisposable
{
    private readonly TapConfig _cfg;
    private readonly RawForwarder _fwd;
    private readonly ListenerDiag _d;
    private readonly AgentDiagnostics _diag;
    private readonly Microsoft.Extensions.Logging.ILogger _log;
    private readonly CancellationTokenSource _cts = new();
    private Task? _run;
    private TcpListener? _listener;

    public PassthroughWorker(TapConfig cfg, RawForwarder fwd, AgentDiagnostics diag,
                             Microsoft.Extensions.Logging.ILogger log)
    {
        _cfg = cfg; _fwd = fwd; _diag = diag; _log = log;
        _d = diag.For(cfg.ConnectionId, cfg.Name);
        _d.Mode = cfg.ConnectionType == "SERIAL"
            ? $"serial {cfg.SerialPort}" +
              (cfg.HasUpstream ? "; pass-through to LIS" : "; agent is host")
            : cfg.ProxyMode == "analyzer_server"
                ? (cfg.ListenPort > 0 ? "analyzer is server; LIS bridged" : "analyzer is server; agent is host")
                : (cfg.HasUpstream ? "pass-through to LIS" : "agent is host (no LIS)");
        _d.Upstream = cfg.HasUpstream ? $"{cfg.UpstreamHost}:{cfg.UpstreamPort}" : null;
        _d.Listen = cfg.ConnectionType == "SERIAL"
            ? $"{cfg.SerialPort} @ {cfg.BaudRate} {cfg.Serial.Describe()}"
            : (cfg.ListenPort > 0 ? $"0.0.0.0:{cfg.ListenPort}" : null);
    }

    public bool Stopped => _run is { IsCompleted: true };
    public long ConnectionId => _cfg.ConnectionId;
    public string Signature => _cfg.Signature;
    public string Name => _cfg.Name;

    public void Start() => _run = Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_cfg.ConnectionType == "SERIAL")
                    await RunSerial(ct);
                else if (_cfg.ProxyMode == "analyzer_server" && !(_cfg.ListenPort > 0))
                    await RunConnectToAnalyzer(ct);          // the agent dials out to the analyzer
                else
                    await RunListener(ct);                   // the agent is the server (analyzer/LIS dial in)
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _d.State = "error"; _d.Error(ex.Message);
                _diag.Event("error", _cfg.Name + ": " + ex.Message, _cfg.ConnectionId);
                _log.LogWarning(ex, "Tap {Name} failed; restarting in 10s", _cfg.Name);
            }
            // The 10 second pause applies after a normal return too, so a peer that disconnects at
            // once cannot drive a tight reconnect loop.
            try { await Task.Delay(TimeSpan.FromSeconds(10), ct); } catch { break; }
        }
    }

    private async Task RunListener(CancellationToken ct)
    {
        if (_cfg.ListenPort is null or <= 0) throw new InvalidOperationException("No listen port configured");
        _listener = new TcpListener(IPAddress.Any, _cfg.ListenPort.Value);
        try { _listener.Start(); }
        catch (SocketException se) when (se.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            throw new InvalidOperationException(
                $"Port {_cfg.ListenPort} is already in use on this PC (another program — maybe the LIS itself — is listening on it). Pick another port.");
        }
        _d.State = _cfg.ProxyMode == "analyzer_server" ? "waiting for LIS to connect"
                                                       : "waiting for analyzer to connect";
        _diag.Event("info", $"{_cfg.Name}: listening on port {_cfg.ListenPort}", _cfg.ConnectionId);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var inbound = await _listener.AcceptTcpClientAsync(ct);
                // Each accepted client runs on its own task and is not awaited, so several
                // analyzers or LIS connections can be served at once and a failing session does
                // not stop the accept loop; its error is still noted. The task always starts, so
                // the session disposes the client even after a stop.
                _ = Task.Run(async () =>
                {
                    try { await SessionFromListener(inbound, ct); }
                    catch (Exception ex) when (!ct.IsCancellationRequested) { _d.Error(ex.Message); _log.LogWarning(ex, "Tap {Name} session failed", _cfg.Name); }
                });
            }
        }
        finally { try { _listener.Stop(); } catch { } }
    }

    /// <summary>One session with a remote client: an analyzer doing pass-through to a server there,
    /// or a LIS connecting when the agent is the server.</summary>
    private async Task SessionFromListener(TcpClient inbound, CancellationToken ct)
    {
        var peer = inbound.Client.RemoteEndPoint?.ToString() ?? "?";
        using var _in = inbound;
        inbound.NoDelay = true;
        var inStream = inbound.GetStream();

        if (_cfg.ProxyMode == "analyzer_server")
        {
            _d.State = "LIS connected; connecting to analyzer";
            // In analyzer_server mode with a listen port, a LIS dialling in triggers a fresh
            // outbound connection to the analyzer for that one session.
            using var az = await ConnectAsync(_cfg.UpstreamHost, _cfg.UpstreamPort!.Value, ct, "analyzer");
            if (az == null) { _d.State = "analyzer unreachable"; return; }
            _d.AnalyzerPeer = $"{_cfg.UpstreamHost}:{_cfg.UpstreamPort}";
            _d.AnalyzerConnectedAt = DateTimeOffset.Now;
            _d.UpstreamState = "LIS " + peer + " connected";
            _d.State = "bridging analyzer <-> LIS";
            await Bridge(az.GetStream(), inStream, ct);
            _d.State = "waiting for LIS to connect";
            _d.UpstreamState = "LIS disconnected";
            return;
        }

        _d.AnalyzerPeer = peer;
        _d.AnalyzerConnectedAt = DateTimeOffset.Now;
        _diag.Event("info", _cfg.Name + ": analyzer connected from " + peer, _cfg.ConnectionId);

        if (_cfg.HasUpstream)
        {
            using var lis = await ConnectAsync(_cfg.UpstreamHost, _cfg.UpstreamPort!.Value, ct, "LIS");
            if (lis == null)
            {
                _d.State = "LIS unreachable — analyzer disconnected (it will retry)";
                return;
            }
            _d.UpstreamState = "connected"; _d.State = "pass-through active";
            await Bridge(inStream, lis.GetStream(), ct);
            _d.UpstreamState = "closed";
        }
        else
        {
            _d.State = "receiving (agent is host)";
            await HostSession(inStream, ct);
        }
        _d.State = "waiting for analyzer to connect";
        _diag.Event("info", _cfg.Name + ": analyzer " + peer + " disconnected", _cfg.ConnectionId);
    }

    /// <summary>Connect OUT to the analyzer's server and act as the HOST — answer the messages it
    /// sends.</summary>
    private async Task RunConnectToAnalyzer(CancellationToken ct)
    {
        if (!_cfg.HasUpstream) throw new InvalidOperationException("Analyzer IP/port not configured");
        _d.State = "connecting to analyzer";
        using var az = await ConnectAsync(_cfg.UpstreamHost, _cfg.UpstreamPort!.Value, ct, "analyzer");
        if (az == null) { _d.State = "analyzer unreachable (retrying)"; return; }
        _d.AnalyzerPeer = $"{_cfg.UpstreamHost}:{_cfg.UpstreamPort}";
        _d.AnalyzerConnectedAt = DateTimeOffset.Now;
        _d.State = "receiving (agent is host)";
        await HostSession(az.GetStream(), ct);
        _d.State = "analyzer closed the connection (reconnecting)";
    }

    /// <summary>Serial port: open the COM port, read it in a loop, bridge it to the LIS over TCP.</summary>
    private async Task RunSerial(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_cfg.SerialPort)) throw new InvalidOperationException("No COM port configured");
        using var sp = new System.IO.Ports.SerialPort(_cfg.SerialPort, _cfg.BaudRate,
            _cfg.Serial.Parity, _cfg.Serial.DataBits, _cfg.Serial.StopBits)
        {
            ReadTimeout = System.IO.Ports.SerialPort.InfiniteTimeout, WriteTimeout = 3000,
            // Flow control per the device manual. Many instruments simply aren't
            // listening until DTR is raised — Open() alone leaves both lines off, and the things we
            // send (ACK, ENQ) go nowhere.
            Handshake = _cfg.Serial.Handshake,
        };
        try
        {
            sp.Open();
            // With no hardware handshake both DTR and RTS are raised by hand; under RTS-based
            // handshaking the port drives RTS itself, so only DTR is set.
            if (_cfg.Serial.Handshake == System.IO.Ports.Handshake.None
                || _cfg.Serial.Handshake == System.IO.Ports.Handshake.XOnXOff)
            {
                try { sp.DtrEnable = true; sp.RtsEnable = true; } catch { }
            }
            else try { sp.DtrEnable = true; } catch { }
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Cannot open {_cfg.SerialPort}: {ex.Message}. Check the COM port number in Device Manager and that no other program (LIS software) has it open.");
        }
        _d.AnalyzerPeer = _cfg.SerialPort;
        _d.AnalyzerConnectedAt = DateTimeOffset.Now;
        _diag.Event("info", $"{_cfg.Name}: opened {_cfg.SerialPort} at {_cfg.BaudRate} baud "
            + _cfg.Serial.Describe(), _cfg.ConnectionId);
        var az = sp.BaseStream;

        if (_cfg.HasUpstream)
        {
            // UpstreamHost is normally an IP address, but a serial LIS port is written as a COM name
            // — most commonly when the LIS reads a virtual port that com0com / VSPE has mirrored
            // the feed onto.
            if (_cfg.UpstreamHost.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
            {
                using var lisSp = new System.IO.Ports.SerialPort(
                    _cfg.UpstreamHost,
                    _cfg.UpstreamPort is > 0 and < 1_000_000 ? _cfg.UpstreamPort!.Value : _cfg.BaudRate,
                    _cfg.Serial.Parity, _cfg.Serial.DataBits, _cfg.Serial.StopBits)
                { Handshake = _cfg.Serial.Handshake };
                try
                {
                    lisSp.Open();
                    if (_cfg.Serial.Handshake == System.IO.Ports.Handshake.None
                        || _cfg.Serial.Handshake == System.IO.Ports.Handshake.XOnXOff)
                    {
                        try { lisSp.DtrEnable = true; lisSp.RtsEnable = true; } catch { }
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Cannot open LIS port {_cfg.UpstreamHost}: {ex.Message}");
                }
                _d.UpstreamState = "connected";
                _d.State = "serial pass-through active";
                await BridgeStreams(az, lisSp.BaseStream, ct);
                _d.UpstreamState = "closed";
                _d.State = "serial port closed (reopening)";
                return;
            }
            using var lis = await ConnectAsync(_cfg.UpstreamHost, _cfg.UpstreamPort!.Value, ct, "LIS");
            if (lis == null) { _d.State = "LIS unreachable (retrying)"; return; }
            _d.UpstreamState = "connected"; _d.State = "serial → TCP pass-through active";
            await BridgeStreams(az, lis.GetStream(), ct);
            _d.UpstreamState = "closed";
        }
        else
        {
            _d.State = "receiving on serial (agent is host)";
            await HostSession(az, ct);
        }
        _d.State = "serial port closed (reopening)";
    }

    private async Task<TcpClient?> ConnectAsync(string host, int port, CancellationToken ct, string what)
    {
        var c = new TcpClient { NoDelay = true };
        try
        {
            using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 6 second limit is linked to the worker token, so a shutdown still cancels at
            // once; a timeout shows up as OperationCanceledException and is reported as "timeout".
            to.CancelAfter(TimeSpan.FromSeconds(6));
            await c.ConnectAsync(host, port, to.Token);
            return c;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            c.Dispose();
            var msg = $"{_cfg.Name}: cannot reach {what} at {host}:{port} ({(ex is OperationCanceledException ? "timeout" : ex.Message)})";
            _d.UpstreamState = what + " unreachable"; _d.Error(msg);
            _diag.Event("error", msg, _cfg.ConnectionId);
            return null;
        }
        catch { c.Dispose(); throw; }
    }

    /// <summary>Pipe both directions for the life of this session, deframing as we go.</summary>
    private Task Bridge(NetworkStream analyzer, NetworkStream lis, CancellationToken ct)
        => BridgeStreams(analyzer, lis, ct);

    /// <summary>Pipe two streams in both directions for the life of this session, deframing as we go.
    /// Stream-based so a serial analyzer can be bridged to a TCP LIS as easily as TCP to TCP.</summary>
    private async Task BridgeStreams(System.IO.Stream analyzer, System.IO.Stream lis, CancellationToken ct)
    {
        var framer = new TapFramer(false);
        var gate = new object();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var idle = IdleFlusher(framer, gate, linked.Token);

        async Task A2L()
        {
            var buf = new byte[16384];
            while (!linked.IsCancellationRequested)
            {
                var n = await analyzer.ReadAsync(buf, linked.Token);
                if (n <= 0) break;
                // Bytes go on to the LIS before any deframing, so a framing fault or a failed
                // store never holds back or alters the pass-through stream.
                await lis.WriteAsync(buf.AsMemory(0, n), linked.Token);
                Interlocked.Add(ref _d.BytesFromAnalyzer, n);
                Capture(buf, n);
                // Feed runs under the gate because IdleFlusher flushes the same framer from
                // another task; without the lock the two could split or duplicate a partial
                // message.
                List<TapFramer.Output> outs; lock (gate) { outs = framer.Feed(buf.AsSpan(0, n)); }
                foreach (var o in outs) if (o.Message != null) OnMessage(o.Protocol, o.Message);
                _d.FramingSeen = framer.LastFraming;
                _d.ChecksumErrors = framer.ChecksumErrors;
                _d.Retransmits = framer.Retransmits;
            }
        }
        async Task L2A()
        {
            var buf = new byte[16384];
            while (!linked.IsCancellationRequested)
            {
                var n = await lis.ReadAsync(buf, linked.Token);
                if (n <= 0) break;
                await analyzer.WriteAsync(buf.AsMemory(0, n), linked.Token);
                Interlocked.Add(ref _d.BytesFromLis, n);
            }
        }

        var a2l = Task.Run(A2L, linked.Token);
        var l2a = Task.Run(L2A, linked.Token);
        // Either direction ending (a read of 0 bytes or an error) ends the whole bridge, since a
        // half-open pipe would leave one side talking to nothing.
        try { await Task.WhenAny(a2l, l2a); }
        finally
        {
            linked.Cancel();
            // Waits at most 2 seconds for both pumps after cancelling; a read that ignores
            // cancellation must not keep the session open, and its fault is swallowed.
            try { await Task.WhenAll(a2l, l2a).WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
            // Final flush with a zero idle time pushes out whatever partial message is still
            // buffered once both directions have stopped, so a session ending mid-frame does not
            // lose it.
            List<TapFramer.Output> outs; lock (gate) { outs = framer.FlushIfIdle(TimeSpan.Zero); }
            foreach (var o in outs) if (o.Message != null) OnMessage(o.Protocol, o.Message);
            try { await idle; } catch { }
        }
    }

    /// <summary>
    /// We act as the host: answer whatever the instrument sends, storing each message before it is
    /// acknowledged where the framer asks for that.
    /// </summary>
    private async Task HostSession(System.IO.Stream s, CancellationToken ct)
    {
        var framer = new TapFramer(true);
        var gate = new object();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var idle = IdleFlusher(framer, gate, linked.Token);
        var buf = new byte[16384];
        try
        {
            try
            {
                while (!linked.IsCancellationRequested)
                {
                    var n = await s.ReadAsync(buf, linked.Token);
                    if (n <= 0) break;
                    Interlocked.Add(ref _d.BytesFromAnalyzer, n);
                    Capture(buf, n);
                    List<TapFramer.Output> outs;
                    lock (gate) { outs = framer.Feed(buf.AsSpan(0, n)); }
                    foreach (var o in outs)
                    {
                        // A message we won't confirm is one the analyzer believes was delivered and will
                        // NOT resend — so storing it has to happen before the ACK goes out, not after.
                        if (o.AckAfterStore)
                        {
                            // A null message here is a bare protocol reply the framer wants sent;
                            // there is nothing to store, so it counts as stored and the normal
                            // reply goes out.
                            var stored = o.Message == null || OnMessage(o.Protocol, o.Message);
                            // On a failed store the NAK asks the analyzer to resend; if the framer
                            // supplies no NAK, nothing is written and the analyzer is left to time
                            // out and retry.
                            var frame = stored ? o.Reply : o.NakOnFail;
                            if (!stored) _diag.Event("error", _cfg.Name
                                + ": message could not be stored on this PC - not acknowledged, the analyzer will resend",
                                _cfg.ConnectionId);
                            if (frame != null) await s.WriteAsync(frame, linked.Token);
                            continue;
                        }
                        if (o.Message != null) OnMessage(o.Protocol, o.Message);
                        if (o.Reply != null) await s.WriteAsync(o.Reply, linked.Token);
                    }
                    _d.ChecksumErrors = framer.ChecksumErrors;
                    _d.Retransmits = framer.Retransmits;
                    _d.FramingSeen = framer.LastFraming;
                }
            }
            catch (IOException) { }                 // port pulled / device gone mid-session
        }
        finally
        {
            linked.Cancel();
            try { await idle; } catch { }
        }
    }

    /// <summary>
    /// Force out a message whose instrument went quiet mid-frame.
    ///
    /// Without a terminator, the framer can only finish a message when the NEXT byte arrives — so
    /// on a slow or sparse link (a serial port, or a TCP device that doesn't echo ACKs), the last
    /// message stayed stuck in the buffer indefinitely. The symptom was that the first QC point of
    /// a run appeared minutes late, or only after the next sample was drawn.
    /// </summary>
    private async Task IdleFlusher(TapFramer framer, object gate, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(1000, ct); } catch { break; }
            List<TapFramer.Output> outs;
            // Only messages quiet for 2 seconds are forced out; polled every second, so a stuck
            // message leaves the buffer roughly 2 to 3 seconds after its last byte.
            lock (gate) { outs = framer.FlushIfIdle(TimeSpan.FromSeconds(2)); }
            foreach (var o in outs)
            {
                if (o.Message != null) OnMessage(o.Protocol, o.Message);
            }
        }
    }

    private void Capture(byte[] buf, int n)
    {
        _d.NoteBytes(buf.AsSpan(0, n));
        // The in-memory ring is fed whatever the forward filter says; only the disk file depends
        // on "capture_all".
        CaptureRing.Add(_cfg.ConnectionId, buf, n);   // always, for Test connection → Capture

        // Disk capture is a diagnostic — it should only ever exist while you're capturing. Writing
        // every byte of every session to disk forever can fill a small system drive.
        if (_cfg.ForwardFilter != "capture_all") return;
        try
        {
            var dir = Path.Combine(AgentPaths.BaseDir, "spool", "capture");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"conn-{_cfg.ConnectionId}-raw.bin");
            // The size check runs before each write, so the file can end up one read buffer (up to
            // 16384 bytes) over the 2,000,000 byte cap.
            if (File.Exists(path) && new FileInfo(path).Length > 2_000_000) return;
            using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            fs.Write(buf, 0, n);
        }
        catch { }
    }

    /// <summary>Returns whether the message was stored. Callers that will NOT ask the analyzer to
    /// resend must use the answer to withhold the ACK — otherwise a single full drive loses that
    /// message outright, which is the one failure a QC acknowledge must not produce.</summary>
    private bool OnMessage(string protocol, string msg)
    {
        Interlocked.Increment(ref _d.MessagesSeen);
        _d.LastMessageAt = DateTimeOffset.Now;
        var dec = QcGate.Decide(_cfg, protocol, msg, _d);
        // True here is deliberate: a message the filter drops counts as handled, so the host path
        // still acknowledges it instead of drawing an endless resend.
        if (!dec.Send) return true;    // not forwarded BY CHOICE (a filter decision) — nothing to retry
        // The answer from Enqueue is what gates the ACK in HostSession, so it must reflect whether
        // the item really reached the spool.
        return _fwd.Enqueue(new RawForwarder.SpoolItem(
            _cfg.ConnectionId, protocol, dec.Payload,
            $"tap:{_cfg.ProxyMode}:{_cfg.ListenPort}", _cfg.IngestUrl, DateTimeOffset.Now, ""));
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        // Stopping the listener here unblocks a pending accept even if it ignored the cancelled
        // token.
        try { _listener?.Stop(); } catch { }
        // Waits up to 5 seconds for the run loop to notice cancellation before dropping
        // diagnostics; a slower loop is left running.
        if (_run != null) try { await _run.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        _diag.Remove(_cfg.ConnectionId);
        _cts.Dispose();
    }
}
