using System.Collections.Concurrent;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Drivers;
using ZalmeVel.Service.Tap;
using ZalmeVel.Service.Transports;

namespace ZalmeVel.Service.Workers;

/// <summary>
/// Keeps one running worker per connection in the snapshot: a tap worker for raw connections, an
/// AnalyzerListenerWorker (transport + driver) for the others.
/// </summary>
public sealed class AnalyzerListenerSupervisor : BackgroundService
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A stopped listener is restarted only after it has stayed stopped this long.
    /// </summary>
    private static readonly TimeSpan RestartPause = TimeSpan.FromSeconds(10);

    private readonly ConnectionSnapshot _snapshot;
    private readonly DriverRegistry _drivers;
    private readonly RawForwarder _fwd;
    private readonly AgentDiagnostics _diag;
    private readonly TokenStore _tokens;
    private readonly IServiceProvider _sp;
    private readonly ILogger<AnalyzerListenerSupervisor> _log;
    /// <summary>
    /// Keyed by connection id. Each entry holds that connection's current worker.
    /// </summary>
    private readonly ConcurrentDictionary<long, Slot> _slots = new();

    /// <summary>
    /// One connection's worker. Worker is null when the connection could not be started; the slot
    /// keeps its signature so the reason is reported once, not on every check.
    /// </summary>
    private sealed record Slot(string Signature, IAsyncDisposable? Worker, Func<bool> Stopped, Action Start)
    {
        public DateTimeOffset? StoppedSince { get; set; }
    }

    public AnalyzerListenerSupervisor(ConnectionSnapshot snapshot, DriverRegistry drivers, RawForwarder fwd,
        AgentDiagnostics diag, TokenStore tokens, IServiceProvider sp, ILogger<AnalyzerListenerSupervisor> log)
    {
        _snapshot = snapshot; _drivers = drivers; _fwd = fwd; _diag = diag; _tokens = tokens; _sp = sp; _log = log;
    }

    /// <summary>The running AnalyzerListenerWorker of a connection, or null (tap, stopped or absent).</summary>
    public AnalyzerListenerWorker? TryGetWorker(long connectionId) =>
        _slots.TryGetValue(connectionId, out var s) && s.Worker is AnalyzerListenerWorker { Stopped: false } w ? w : null;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await CheckAsync(); }
                catch (Exception ex) { _log.LogWarning(ex, "Listener check failed"); }
                try { await Task.Delay(CheckEvery, stoppingToken); } catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            // On shutdown every worker is disposed, whatever its state.
            foreach (var id in _slots.Keys) await DropAsync(id);
        }
    }

    private async Task CheckAsync()
    {
        var current = _snapshot.Current;
        // Connections that have left the snapshot are stopped and their diagnostics removed. The
        // ids are collected before any removal.
        foreach (var id in _slots.Keys.Where(id => current.All(c => c.id != id)).ToArray())
        {
            await DropAsync(id);
            _diag.Remove(id);
        }
        foreach (var c in current)
        {
            var sig = SignatureOf(c);
            // The WSS transport sends the token it was built with, so a new stored token needs a new worker.
            if (IsWss(c)) sig += "\ntoken:" + _tokens.Read();
            if (_slots.TryGetValue(c.id, out var s))
            {
                // A changed signature drops the old worker, and execution falls through to Create
                // below.
                if (s.Signature != sig) await DropAsync(c.id);
                else if (s.Stopped())
                {
                    // Timing starts at the first check that sees the worker stopped. With a 5 s
                    // check interval, that check is at t, the next at t+5 is still inside the 10 s
                    // pause, and the restart happens at t+10.
                    s.StoppedSince ??= DateTimeOffset.Now;
                    if (DateTimeOffset.Now - s.StoppedSince < RestartPause) continue;
                    s.StoppedSince = null;
                    // A stopped listener is built afresh: its transport may still hold its port.
                    if (s.Worker is AnalyzerListenerWorker) await DropAsync(c.id);
                    else { s.Start(); continue; }
                }
                else continue;
            }
            // Reached for new connections, after a drop, and after a stopped
            // AnalyzerListenerWorker has been dropped.
            _slots[c.id] = Create(c, sig);
        }
    }

    private static string SignatureOf(AgentConnection c)
    {
        // A driver_config that does not parse is reported once by Create; the plain signature still
        // tells when it has been changed.
        try { return TapConfig.IsRaw(c) ? "tap:" + TapConfig.From(c).Signature : AnalyzerListenerWorker.SignatureOf(c); }
        catch (Exception) { return AnalyzerListenerWorker.SignatureOf(c); }
    }

    private Slot Create(AgentConnection c, string sig)
    {
        try
        {
            if (TapConfig.IsRaw(c))
            {
                var cfg = TapConfig.From(c);
                if (cfg.IsPassive) return Started(sig, new PassiveTapWorker(cfg, _fwd, _diag, _log), w => w.Stopped, w => w.Start());
                return cfg.ConnectionType switch
                {
                    "FILE" => Started(sig, new WatchFolderWorker(cfg, _fwd, _diag, _log), w => w.Stopped, w => w.Start()),
                    "DB" => Started(sig, new DbPullWorker(cfg, _fwd, _diag, _log), w => w.Stopped, w => w.Start()),
                    _ => Started(sig, new PassthroughWorker(cfg, _fwd, _diag, _log), w => w.Stopped, w => w.Start()),
                };
            }
            var driver = _drivers.Resolve(c.driver_id, c.protocol);
            var transport = TransportFor(c)
                ?? throw new InvalidOperationException("no serial port, watch folder, wss:// address or TCP port is set");
            return Started(sig, new AnalyzerListenerWorker(c, transport, driver, _sp, _log), w => w.Stopped, w => w.StartAsync());
        }
        catch (Exception ex)
        {
            var d = _diag.For(c.id, c.connection_name);
            d.State = "not started"; d.Error(ex.Message);
            _diag.Event("error", $"{c.connection_name}: not started: {ex.Message}", c.id);
            _log.LogWarning("Connection {Name} not started: {Why}", c.connection_name, ex.Message);
            // Stopped always returns false for this slot, so it is never restarted. Only a
            // signature change or the connection leaving the snapshot replaces it.
            return new Slot(sig, null, () => false, () => { });
        }
    }

    private static Slot Started<T>(string sig, T worker, Func<T, bool> stopped, Action<T> start) where T : IAsyncDisposable
    {
        // The worker is started here, inside Create's try, so a failing start is reported as "not
        // started".
        start(worker);
        return new Slot(sig, worker, () => stopped(worker), () => start(worker));
    }

    private static bool IsWss(AgentConnection c) => c.tcp_host?.StartsWith("wss://", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>The transport the connection names; the WSS sidecar address is read from tcp_host.</summary>
    private ITransport? TransportFor(AgentConnection c)
    {
        if (!string.IsNullOrWhiteSpace(c.serial_port)) return new AstmSerialTransport(c.serial_port, c.baud_rate ?? 9600, _log);
        if (!string.IsNullOrWhiteSpace(c.file_watch_path)) return new FileWatchTransport(c.file_watch_path, c.file_pattern ?? "", _log);
        if (IsWss(c))
            return new MllpOverWssTransport(c.tcp_host, _tokens.Read() ?? "", c.id, _log);
        // A null or non-positive port gives null, which Create reports as not started.
        if (c.tcp_port is not > 0) return null;
        if (string.Equals(c.protocol, Core.Protocols.Poct1A, StringComparison.OrdinalIgnoreCase))
            return new Poct1HttpsTransport(c.tcp_port.Value, _log, c.driver_config, c.id);
        if (string.Equals(c.protocol, Core.Protocols.Hl7v2, StringComparison.OrdinalIgnoreCase))
            return new Hl7MllpTransport(c.tcp_port.Value, _log);
        // Any protocol other than POCT1-A and HL7 v2 gets the ASTM TCP transport.
        return new AstmTcpTransport(c.tcp_port.Value, _log);
    }

    private async Task DropAsync(long id)
    {
        // TryRemove means a slot's worker is disposed at most once, even when the shutdown loop
        // and a check both drop the same id.
        if (_slots.TryRemove(id, out var s) && s.Worker is not null)
        {
            try { await s.Worker.DisposeAsync(); }
            catch (Exception ex) { _log.LogWarning(ex, "Stopping the worker of connection {Id} failed", id); }
        }
    }
}
