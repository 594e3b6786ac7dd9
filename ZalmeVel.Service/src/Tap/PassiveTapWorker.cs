using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using ZalmeVel.Outbox;
using ZalmeVel.Service.Diag;

namespace ZalmeVel.Service.Tap;

/// <summary>
/// True zero-touch reading.
///
/// A raw socket bound to the PC's own address does not cut the LIS's
/// network link off and does not install anything on its TCP/IP stack.
/// What it adds is a copy of every packet sent to or received from this
/// PC, so while both computers talk there is a way to see the analyzer
/// link without changing any address, gateway or DNS setting.
///
/// Ref: https://learn.microsoft.com/windows/win32/winsock/sio-rcvall
/// </summary>
public sealed class PassiveTapWorker : IAsyncDisposable
{
    /// <summary>
    /// Captures the traffic of a LIS on this PC and forwards QC results; one instance per
    /// configured connection.
    /// </summary>
    private readonly TapConfig _cfg;
    private readonly RawForwarder _fwd;
    private readonly AgentDiagnostics _diag;
    private readonly ListenerDiag _d;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts = new();
    private Task? _run;
    private readonly List<Socket> _sockets = [];
    private readonly TcpReassembler _tcp;
    private DateTimeOffset _openedAt;
    private DateTimeOffset? _lastBytesAt;

    public bool Stopped => _run is { IsCompleted: true };

    /// <summary>
    /// The ends found by scanning this PC's connections, refreshed every
    /// 30 s.  In explicit mode these stay empty and nothing is spent scanning.
    /// </summary>
    private volatile HashSet<int> _autoLocal = [];
    private volatile HashSet<string> _autoRemote = [];
    private HashSet<string> _localIps = [];

    public string AutoSummary { get; private set; } = "";

    /// <summary>
    /// A LIS opens one TCP connection per purpose and per dialog, so a
    /// reading per single local port would lose every one of them after
    /// the first; the flow key includes the analyzer's end on purpose.
    /// </summary>
    private readonly Dictionary<string, TapFramer> _framers = [];
    public long ConnectionId => _cfg.ConnectionId;
    public string Signature => _cfg.Signature;
    public string Name => _cfg.Name;

    public PassiveTapWorker(TapConfig cfg, RawForwarder fwd, AgentDiagnostics diag, ILogger log)
    {
        _cfg = cfg;
        _fwd = fwd;
        _diag = diag;
        _log = log;
        _d = diag.For(cfg.ConnectionId, cfg.Name);
        _d.Mode = "zero-touch (reads the copy sent to the LIS on this PC)";
        _d.Listen = cfg.PassiveLocalPort is > 0
            ? $"LIS port {cfg.PassiveLocalPort} on this PC"
            : cfg.PassiveRemotePort is > 0
                ? $"analyzer {cfg.PassiveRemoteIp}:{cfg.PassiveRemotePort}"
                : "finding the LIS on this PC";
        _tcp = new TcpReassembler(Match, OnStream);
    }

    /// <summary>
    /// True when no port is given.  Which ports to read is worked out
    /// from the connections on this PC instead of being asked for: a LIS
    /// always listens on a local port of its own, so that is the end that
    /// stays put, and the other end is allowed to be any port.
    /// </summary>
    public bool IsAuto => _cfg.PassiveLocalPort is not > 0 && _cfg.PassiveRemotePort is not > 0;

    private void RefreshAuto()
    {
        var table = NetScan.TcpTable();
        var me = Environment.ProcessId;
        // Ports held by this agent are left out, so its own listeners and links are never taken
        // for a LIS.
        var ownPorts = table.Where(r => r.Pid == me).Select(r => r.Local.Port).ToHashSet();
        var names = new Dictionary<int, string>();
        string ProcName(int pid) => names.TryGetValue(pid, out var n) ? n : names[pid] = NetScan.ProcessName(pid);

        // Only listening ports below 49152 count, so ephemeral ports that the OS hands out for
        // outgoing connections are never treated as a LIS end.
        var localEnds = table.Where(r => r.State == "LISTENING" && r.Pid != me
                && r.Local.Port < 49152
                && !NetScan.NotAnalyzerPorts.Contains(r.Local.Port)
                && !ownPorts.Contains(r.Local.Port)
                && !NetScan.SystemProcesses.Contains(ProcName(r.Pid)))
            .GroupBy(r => r.Local.Port)
            .ToDictionary(g => g.Key, g => ProcName(g.First().Pid));

        var links = NetScan.FindLisLinks(table, ProcName, _localIps, ownPorts)
            .Where(l => l.Direction == "outbound").ToList();

        // Whole sets are swapped in rather than changed in place, so Match on a reader thread
        // always sees either the old set or the new one.
        _autoLocal = localEnds.Keys.ToHashSet();
        _autoRemote = links.Select(l => $"{l.AnalyzerIp}:{l.AnalyzerPort}").ToHashSet();

        AutoSummary = string.Join(", ", localEnds.Select(kv => $"{kv.Value}:{kv.Key}")
            .Concat(links.Select(l => $"{l.Process}->{l.AnalyzerIp}:{l.AnalyzerPort}")));
        _d.Listen = localEnds.Count + links.Count == 0
            ? "no LIS program found on this PC"
            : "watching " + AutoSummary;
    }

    /// <summary>
    /// The LIS link is up but nothing of the LIS has come through for a
    /// long time.  What can be lost here is the raw socket's own delivery,
    /// so the sockets are worth re-opening.
    /// </summary>
    private bool StaleWhileLinkUp()
    {
        try
        {
            // Before any byte has arrived, the 30 min are counted from when the sockets were
            // opened, so a fresh round is not judged stale at once.
            var last = _lastBytesAt ?? _openedAt;
            if (DateTimeOffset.Now - last < TimeSpan.FromMinutes(30))
                return false;
            var table = NetScan.TcpTable();
            var me = Environment.ProcessId;
            return table.Any(r => r.State == "ESTABLISHED" && r.Pid != me && r.Remote != null &&
                ((_cfg.PassiveLocalPort is > 0 && (r.Local.Port == _cfg.PassiveLocalPort || r.Remote.Port == _cfg.PassiveLocalPort))
                 || (_cfg.PassiveRemotePort is > 0 && r.Remote.Port == _cfg.PassiveRemotePort)
                 || (IsAuto && (_autoLocal.Contains(r.Local.Port)
                                || _autoRemote.Contains($"{r.Remote.Address}:{r.Remote.Port}")))));
        }
        catch
        {
            return false;
        }
    }

    private bool Match(IPAddress src, int sport, IPAddress dst, int dport)
    {
        // An IP filter applies on top of the port rules; either end may match, because both
        // directions of the link pass through here.
        if (!string.IsNullOrEmpty(_cfg.PassiveRemoteIp) && src.ToString() != _cfg.PassiveRemoteIp && dst.ToString() != _cfg.PassiveRemoteIp)
            return false;
        if (_cfg.PassiveLocalPort is > 0)
            return dport == _cfg.PassiveLocalPort || sport == _cfg.PassiveLocalPort;
        // Only the analyzer-to-LIS direction is kept here: the analyzer is the source when its own
        // port is the sender.
        if (_cfg.PassiveRemotePort is > 0)
            return sport == _cfg.PassiveRemotePort;

        // In auto mode the sender must be a private address that is not this PC, which keeps only
        // inbound analyzer traffic and drops the LIS's own replies.
        if (!NetScan.IsPrivate(src) || _localIps.Contains(src.ToString()))
            return false;
        return _autoLocal.Contains(dport) || _autoRemote.Contains($"{src}:{sport}");
    }

    private void OnStream(string flow, string peer, ReadOnlySpan<byte> data, bool closed)
    {
        // Each flow gets its own framer, so bytes from two connections never mix into one message.
        if (!_framers.TryGetValue(flow, out var framer))
        {
            framer = new TapFramer(false);
            _framers[flow] = framer;
            _d.AnalyzerPeer = peer;
            _d.AnalyzerConnectedAt = DateTimeOffset.Now;
            _d.State = "reading analyzer → LIS traffic";
            _d.Upstream = "LIS " + flow[(flow.IndexOf('>') + 1)..];
        }

        if (data.Length > 0)
        {
            _lastBytesAt = DateTimeOffset.Now;
            Interlocked.Add(ref _d.BytesFromAnalyzer, data.Length);
            _d.NoteBytes(data);
            // The ring keeps its own array, because the span only lives until the reassembler
            // reuses its buffer.
            var copy = data.ToArray();
            CaptureRing.Add(_cfg.ConnectionId, copy, copy.Length);
            foreach (var o in framer.Feed(data))
                if (o.Message is not null)
                    OnMessage(o.Protocol, o.Message);
            _d.FramingSeen = framer.LastFraming;
            _d.ChecksumErrors = framer.ChecksumErrors;
        }
        if (closed)
        {
            // A zero idle time forces out whatever the framer still holds once the stream has
            // closed, so a last message without an end marker is not lost.
            foreach (var o in framer.FlushIfIdle(TimeSpan.Zero))
                if (o.Message is not null)
                    OnMessage(o.Protocol, o.Message);
            _framers.Remove(flow);
        }
    }

    public void Start() => _run = Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A linked source per round lets the health loop be stopped on its own when the
            // sockets fail, while the outer token still ends everything.
            using var round = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var live = round.Token;
            try
            {
                if (!OperatingSystem.IsWindows())
                    throw new PlatformNotSupportedException("zero-touch mode needs Windows");

                var bindTo = NetScan.LocalIps().Select(i => IPAddress.Parse(i.Ip)).ToList();
                // Bound addresses are also the "this PC" set that Match uses to drop the LIS's own
                // outbound packets.
                _localIps = bindTo.Select(i => i.ToString()).ToHashSet();

                // refreshed again on the health-check below
                if (IsAuto) RefreshAuto();

                // One socket per interface address, each receiving a copy
                // of every packet to or from that address.
                if (bindTo.Count == 0)
                    throw new InvalidOperationException("no network address on this PC");
                // A LIS that runs on this PC is reached over loopback,
                // only where the raw socket is allowed on loopback at all.
                if (_cfg.PassiveLocalPort is > 0 && LoopbackCapture.Test().Ok)
                    bindTo.Add(IPAddress.Loopback);
                foreach (var ip in bindTo)
                {
                    var s = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
                    // Listed at once, so the finally below disposes it even when Bind or an option fails.
                    _sockets.Add(s);
                    s.Bind(new IPEndPoint(ip, 0));
                    // The socket options must come after Bind: SIO_RCVALL only works on a raw
                    // socket already bound to one interface address.
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.HeaderIncluded, true);
                    // The 4-byte input value 1 switches on receive-all mode for that interface.
                    s.IOControl(IOControlCode.ReceiveAll, BitConverter.GetBytes(1), new byte[4]);
                }
                _d.State = "waiting for the analyzer to send to the LIS";
                _diag.Event("info", $"{_cfg.Name}: zero-touch reading on {string.Join(", ", bindTo)}", _cfg.ConnectionId);

                // The readers run on the outer token, not the round's; they end when their socket
                // is disposed, which the finally block always does.
                var readers = _sockets.Select(s => Task.Run(() => Receive(s, ct), ct)).ToList();
                _openedAt = DateTimeOffset.Now;
                _lastBytesAt = null;

                var health = Task.Run(async () =>
                {
                    int tick = 0;
                    while (!live.IsCancellationRequested)
                    {
                        await Task.Delay(1000, live);
                        // With one-second ticks, auto ends are rescanned every 30 s and the
                        // staleness check runs every 60 s.
                        if (IsAuto && ++tick % 30 == 0)
                            try { RefreshAuto(); } catch { }
                        if (tick % 60 == 0 && StaleWhileLinkUp())
                        {
                            _diag.Event("info", $"{_cfg.Name}: zero-touch reader silent for 30 min with the analyzer link up — re-opening",
                                _cfg.ConnectionId);
                            // Disposing the sockets ends the readers, so WhenAny below returns and
                            // the outer loop opens a new round.
                            foreach (var s in _sockets)
                                try { s.Dispose(); } catch { }
                        }
                        // Every call into the reassembler and the framers runs under the same
                        // lock, because the readers on other threads also enter it.
                        lock (_tcp) _tcp.Tick(DateTime.UtcNow);
                        // Messages left without an end marker are let
                        // out once the framer has been idle for 2 s.
                        lock (_tcp)
                        {
                            foreach (var framer in _framers.Values)
                                foreach (var o in framer.FlushIfIdle(TimeSpan.FromSeconds(2)))
                                    if (o.Message is not null)
                                        OnMessage(o.Protocol, o.Message);
                        }
                    }
                }, live);

                // When any one reader ends, the whole round restarts, so all interfaces are always
                // re-opened together.
                await Task.WhenAny(readers);
                // During shutdown this throws OperationCanceledException, which the filtered catch
                // turns into a clean exit instead of a logged error.
                ct.ThrowIfCancellationRequested();
                throw new InvalidOperationException("raw socket closed");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _d.State = "error";
                _d.Error($"zero-touch: {ex.Message}");
                _diag.Event("error", $"{_cfg.Name}: zero-touch failed: {ex.Message}", _cfg.ConnectionId);
                _log.LogWarning(ex, "Passive tap {Name} failed; retrying in 15s", _cfg.Name);
            }
            finally
            {
                round.Cancel();
                foreach (var s in _sockets)
                    try { s.Dispose(); } catch { }
                _sockets.Clear();
            }

            // The 15 s pause between rounds is also cut short by shutdown, which ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct); } catch { break; }
        }
    }

    private void Receive(Socket s, CancellationToken ct)
    {
        // 65535 is the largest IPv4 datagram, so one receive always holds a whole packet.
        var buf = new byte[65535];
        while (!ct.IsCancellationRequested)
        {
            int n;
            try { n = s.Receive(buf); }
            catch (ObjectDisposedException) { break; }
            // A zero-length receive is skipped rather than taken as end of stream; a raw socket
            // has no connection to close.
            if (n <= 0) continue;
            lock (_tcp) _tcp.OnIpPacket(buf.AsSpan(0, n), DateTime.UtcNow);
        }
    }

    private void OnMessage(string protocol, string msg)
    {
        try
        {
            Interlocked.Increment(ref _d.MessagesSeen);
            _d.LastMessageAt = DateTimeOffset.Now;
            var d = QcGate.Decide(_cfg, protocol, msg, _d);
            if (!d.Send) return;
            // The source tag holds whichever port was configured; in auto mode both ports are null
            // and the tag ends with an empty value.
            _fwd.Enqueue(new RawForwarder.SpoolItem(_cfg.ConnectionId, protocol, d.Payload,
                $"tap:passive:{_cfg.PassiveLocalPort ?? _cfg.PassiveRemotePort}", _cfg.IngestUrl, DateTimeOffset.Now, ""));
        }
        catch (Exception ex)
        {
            _d.Error($"tap: {ex.Message}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        foreach (var s in _sockets) try { s.Dispose(); } catch { }
        // Shutdown waits at most 5 s; the run loop may still be unwinding when diagnostics are
        // removed.
        if (_run is not null) try { await _run.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        _diag.Remove(_cfg.ConnectionId);
        _cts.Dispose();
    }
}
