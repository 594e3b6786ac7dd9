/*
 * Every five seconds, writes a JSON status snapshot to a local file. The snapshot holds outbox
 * counts read from the database, the agent's diagnostics, update state and the current connection
 * list. ExecuteAsync creates the target directory once and then loops, logging a failed write and
 * trying again on the next tick; cancellation during the wait ends the loop. WriteSnapshotAsync
 * opens a fresh service scope on each pass for the database context and releases it before
 * serializing.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ZalmeVel.Outbox;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Service.Workers;

/// <summary>
/// Keeps the tray's local status snapshot current, every 5 s:
/// the assigned connections + outbox/last-success + the agent's own live diagnostics + the
/// agent version.
/// Purely local — nothing here needs the server.
/// </summary>
public sealed class StatusReporter : BackgroundService
{
    public static readonly string Path = AgentPaths.Status;

    private readonly ConnectionSnapshot _snapshot;
    private readonly IServiceProvider _sp;
    private readonly ILogger<StatusReporter> _log;
    private readonly AgentDiagnostics _diag;

    public StatusReporter(ConnectionSnapshot snapshot, IServiceProvider sp,
        ILogger<StatusReporter> log, AgentDiagnostics diag)
    { _snapshot = snapshot; _sp = sp; _log = log; _diag = diag; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The null-forgiving operator assumes Path has a directory part; it is created only once,
        // before the loop.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await WriteSnapshotAsync(stoppingToken); }
            catch (Exception ex) { _log.LogWarning(ex, "Status snapshot write failed"); }
            try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task WriteSnapshotAsync(CancellationToken ct)
    {
        int outboxPending = 0, outboxFailed = 0;
        DateTimeOffset? lastSentAt = null;
        // OutboxContext is resolved from a per-pass scope, so each snapshot gets its own context,
        // disposed before the file write.
        using (var scope = _sp.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<OutboxContext>();
            outboxPending = await db.Rows.CountAsync(r => r.FlushedAt == null, ct);
            // Counts every row with LastError set, flushed or not, so rejected or set-aside rows
            // still count as failed.
            outboxFailed  = await db.Rows.CountAsync(r => r.LastError != null, ct);
            // Takes FlushedAt of the flushed row with the highest Id, which is not necessarily the
            // latest FlushedAt; it stays null until a row is flushed.
            lastSentAt = await db.Rows.Where(r => r.FlushedAt != null).OrderByDescending(r => r.Id)
                .Select(r => r.FlushedAt).FirstOrDefaultAsync(ct);
        }

        var payload = new
        {
            schema = 2,
            // A plain-words summary for the tray.
            summary = _diag.Summary(),
            // Live diagnostics of the agent's connections and uploads.
            bridge = _diag.Snapshot(),
            written_at = DateTimeOffset.Now,
            agent_version = ThisAssembly.Version,
            update = _sp.GetService<UpdateState>()?.Snapshot(),
            device_id = Environment.MachineName,
            connections_count = _snapshot.Count,
            connections = _snapshot.Current.Select(c => new
            {
                id = c.id, connection_name = c.connection_name, driver_id = c.driver_id,
                protocol = c.protocol, connection_type = c.connection_type,
                tcp_host = c.tcp_host, tcp_port = c.tcp_port, serial_port = c.serial_port,
            }),
            outbox = new { pending = outboxPending, failed = outboxFailed, last_sent_at = lastSentAt?.ToLocalTime() },
        };
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        // Writing to a sibling .tmp file and then moving it over Path with overwrite replaces the
        // file in one step instead of rewriting it in place.
        var tmp = Path + ".tmp";
        await File.WriteAllTextAsync(tmp, json, ct);
        File.Move(tmp, Path, true);
    }

}
