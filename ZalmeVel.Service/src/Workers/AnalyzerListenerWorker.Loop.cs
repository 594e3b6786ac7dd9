using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVel.Core;
using ZalmeVel.Outbox;
using ZalmeVel.Service.Drivers;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Service.Workers;

/// <summary>The listen loop: transport messages go to a waiting host query or, parsed, to the outbox.</summary>
public sealed partial class AnalyzerListenerWorker
{
    private async Task RunLoopAsync(CancellationToken ct)
    {
        var diag = _sp.GetRequiredService<AgentDiagnostics>();
        var d = diag.For(_conn.id, _conn.connection_name);
        d.Mode = $"{_conn.protocol} listener ({_driver.GetType().Name})";
        d.Listen = _transport.Description;
        var ctx = new AgentConnectionContext(_conn.id, _conn.driver_id, _conn.qc_sample_id_pattern, _conn.auto_accept_qc);
        // The session text belongs to one query: a new query (another TCS) starts it afresh.
        var session = new StringBuilder();
        TaskCompletionSource<string?>? sessionOf = null;
        try
        {
            await _transport.OpenAsync(ct);
            d.State = "waiting for analyzer";
            await foreach (var msg in _transport.ReadMessagesAsync(ct))
            {
                Interlocked.Increment(ref d.MessagesSeen);
                d.LastMessageAt = DateTimeOffset.Now;
                // The transports do not hand out the remote end, so the configured address stands for it.
                d.AnalyzerPeer ??= _conn.tcp_host ?? _conn.serial_port ?? _conn.file_watch_path ?? _transport.Description;
                d.AnalyzerConnectedAt ??= DateTimeOffset.Now;

                TaskCompletionSource<string?>? query; Func<string, bool>? matcher;
                lock (_queryGate) { query = _queryTcs; matcher = _queryMatcher; }
                if (query is not null && matcher is not null)
                {
                    if (!ReferenceEquals(query, sessionOf)) { session.Clear(); sessionOf = query; }
                    session.Append(msg);
                    var text = session.ToString();
                    // Once the answer is complete the listener is back to ordinary receiving.
                    if (matcher(text)) { d.State = "receiving"; query.TrySetResult(text); }
                    else d.State = "answering a host query";
                    continue;
                }

                var parsed = _driver.Parse(msg, ctx);
                var qc = parsed.Count(m => m.MessageKind == MessageKinds.Qc);
                Interlocked.Add(ref d.QcForwarded, qc);
                Interlocked.Add(ref d.NonQcSkipped, parsed.Count - qc);
                using (var scope = _sp.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<OutboxContext>();
                    db.Rows.Add(new OutboxRow
                    {
                        AnalyzerConnectionId = _conn.id,
                        Protocol = _conn.protocol,
                        // A session that holds a patient (or unknown) record keeps no raw text, so patient data stays on this PC.
                        RawPayload = parsed.All(m => MessageKinds.IsForwardable(m.MessageKind)) ? msg : "",
                        NormalizedJson = JsonSerializer.Serialize(parsed),
                        ReceivedAt = DateTimeOffset.UtcNow,
                    });
                    await db.SaveChangesAsync(ct);
                }
                diag.NoteSaved();
                d.State = "receiving";
            }
            d.State = "stopped";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { d.State = "stopped"; }
        catch (Exception ex)
        {
            // The loop ends here; the supervisor sees Stopped and starts the connection again.
            LastFailure = ex.Message;
            d.State = "error"; d.Error(ex.Message);
            diag.Event("error", $"{_conn.connection_name}: {ex.Message}", _conn.id);
            _log.LogWarning(ex, "Listener {Conn} failed", _conn.connection_name);
        }
    }
}
