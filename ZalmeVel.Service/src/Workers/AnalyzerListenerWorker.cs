using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalmeVel.Core;
using ZalmeVel.Outbox;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Drivers;
using ZalmeVel.Service.Transports;

namespace ZalmeVel.Service.Workers;

/// <summary>
/// Background task for one analyzer connection. Owns the transport and the driver,
/// and serves host queries over the same transport.
/// </summary>
public sealed partial class AnalyzerListenerWorker : IAsyncDisposable
{
    private readonly AgentConnection _conn;
    private readonly ITransport _transport;
    private readonly IDriver _driver;
    private readonly IServiceProvider _sp;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts;
    private Task? _runner;

    // Host-query response support. Single-slot: while
    // a host query is in flight, data frames go to _queryTcs instead of the driver's Parse.
    // Cleared on resolve/timeout/cancel.
    private readonly object _queryGate = new();
    private TaskCompletionSource<string?>? _queryTcs;
    private Func<string, bool>? _queryMatcher;

    public long ConnectionId => _conn.id;
    public string ConnectionName => _conn.connection_name;
    public AgentConnection Connection => _conn;
    // Change-detection fingerprint for the supervisor: the serialized connection
    // settings that decide how the analyzer is reached and parsed.
    public static string SignatureOf(AgentConnection c) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            c.driver_id, c.protocol, c.connection_type, c.serial_port, c.baud_rate,
            c.tcp_host, c.tcp_port, c.file_watch_path, c.file_pattern,
            c.qc_sample_id_pattern, c.auto_accept_qc, driver_config = c.driver_config?.ToString()
        });
    public string Signature { get; }
    public bool Stopped => _runner is { IsCompleted: true };
    public string? LastFailure { get; private set; }

    public AnalyzerListenerWorker(
        AgentConnection conn,
        ITransport transport,
        IDriver driver,
        IServiceProvider sp,
        ILogger log)
    {
        _conn = conn;
        _transport = transport;
        _driver = driver;
        _sp = sp;
        _log = log;
        _cts = new CancellationTokenSource();
        Signature = SignatureOf(conn);
    }

    /// <summary>Start the per-connection loop. Idempotent; safe to call once.</summary>
    public Task StartAsync()
    {
        // Calling this twice would start a second loop and lose the first task reference.
        _runner = Task.Run(() => RunLoopAsync(_cts.Token));
        return Task.CompletedTask;
    }

    /// <summary>Stop the loop and close the transport. Awaits clean exit.</summary>
    public async Task StopAsync()
    {
        _cts.Cancel();
        if (_runner is not null)
        {
            // Exceptions from the runner, including cancellation, are swallowed so that stopping
            // always completes.
            try { await _runner; } catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Host-query response wait: write the fetch's
    /// driver-built wake-up frames, then collect incoming frames until one satisfies the
    /// driver's ResponseMatcher or the timeout elapses. The listen loop diverts
    /// matching-window data frames to this method instead of the outbox while it holds
    /// the query slot.
    ///
    /// Returns the raw analyzer payload that matched, or null on timeout /
    /// disconnect / cancellation. NOTE: returns the RAW payload (not NormalizedMessage)
    /// so the fetch path can run driver.Parse once against the analyzer's actual bytes.
    /// </summary>
    public async Task<string?> RunQueryAsync(
        string queryFrames,
        Func<string, bool> matcher,
        TimeSpan timeout,
        CancellationToken ct)
    {
        if (_transport is not IBidirectionalTransport bi)
        {
            _log.LogWarning("Transport for {Conn} is not bidirectional; cannot run host query",
                _conn.connection_name);
            return null;
        }

        // Continuations run asynchronously so the listen loop that completes this source never
        // runs the rest of this method inline on its own thread.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_queryGate)
        {
            // Only one query may hold the slot; a second caller gets null at once instead of
            // waiting, so the caller reports it as a timeout.
            if (_queryTcs is not null)
            {
                _log.LogWarning("Host query already in flight on {Conn}; rejecting new request",
                    _conn.connection_name);
                return null;
            }
            _queryTcs = tcs;
            _queryMatcher = matcher;
        }

        try
        {
            // The slot is claimed before the write, so a reply that arrives quickly after the
            // wake-up frames is still diverted here rather than sent to the outbox.
            await bi.WriteAsync(queryFrames, ct);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            // If the token is cancelled first, the task will resolve as cancelled —
            // awaiting it raises OperationCanceledException which we catch.
            var winner = await Task.WhenAny(tcs.Task, Task.Delay(Timeout.InfiniteTimeSpan, timeoutCts.Token));
            // Result does not block here because the task has already completed when it wins.
            return winner == tcs.Task ? tcs.Task.Result : null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "RunQueryAsync failed on {Conn}", _conn.connection_name);
            return null;
        }
        finally
        {
            // Clearing the slot in finally frees it on every exit path, including an early
            // exception, so later queries are not refused.
            lock (_queryGate)
            {
                _queryTcs = null;
                _queryMatcher = null;
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The loop is stopped before the transport is disposed, so the loop never reads from a
        // disposed transport.
        await StopAsync();
        await _transport.DisposeAsync();
        _cts.Dispose();
    }
}
