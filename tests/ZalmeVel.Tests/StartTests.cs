using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalmeVel.Service;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Control;
using ZalmeVel.Service.Tap;
using ZalmeVel.Service.Workers;

namespace ZalmeVel.Tests;

/// <summary>J1: the host as AgentHostFactory builds it, started and stopped on a temp data folder; J19: its status.json.</summary>
[Collection(DataFolderCollection.Name)]
public sealed class StartTests : IDisposable
{
    private readonly TempDataDir _dir = new();

    public void Dispose()
    {
        // AgentHostFactory set the static Serilog logger; closing it lets go of the log file.
        Serilog.Log.CloseAndFlush();
        // Pooled SQLite connections keep outbox.db open, and an open file would stop the temp
        // folder from being deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }

    [Fact]
    public async Task Host_lays_out_the_folder_starts_every_service_writes_status_and_answers_ping()
    {
        using var host = AgentHostFactory.Create();
        var diag = host.Services.GetRequiredService<AgentDiagnostics>();
        // Set before start so that status.json can carry the hold.
        diag.Hold = [new QcHold("1", "Glucose L1 above 3SD", "today")];
        // This creates the listener entry that listeners[0] reads below.
        diag.For(7, "Analyzer");
        var update = host.Services.GetRequiredService<UpdateState>();
        update.Offered = new UpdateOffer("2.0.0", "", "", false, "01:00", "04:00", "", "stable");
        update.Phase = "2.0.0 ready; waiting for the update window";
        using var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(5));

        await host.StartAsync(bounded.Token);
        using var ping = await ControlPipe.SendAsync(new { action = "ping" }, TimeSpan.FromSeconds(5));
        // status.json is written in the background, so the test waits for it before stopping.
        await CloudPeer.Until(() => File.Exists(AgentPaths.Status));
        var hosted = host.Services.GetServices<IHostedService>().ToList();
        // Captured before StopAsync, when false means still running. A null ExecuteTask fails the
        // later check.
        var running = hosted.OfType<BackgroundService>().Select(s => (s.GetType().Name, s.ExecuteTask?.IsCompleted)).ToList();
        await host.StopAsync(bounded.Token);

        Assert.True(ping.RootElement.GetProperty("ok").GetBoolean());
        // Adding or removing a hosted service in AgentHostFactory changes this count.
        Assert.Equal(12, hosted.Count);
        Assert.All(running, r => Assert.Equal((r.Name, (bool?)false), r));
        Assert.Equal(AgentPaths.Status, StatusReporter.Path);
        Assert.True(File.Exists(Path.Combine(_dir.Dir, "outbox.db")));
        Assert.True(Directory.Exists(Path.Combine(_dir.Dir, "secure")));
        // Flushes buffered log output, so the log file exists before it is looked for.
        Serilog.Log.CloseAndFlush();
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_dir.Dir, "public", "logs"), "agent-*.log"));

        // The keys MainWindow and App read from the snapshot.
        var json = File.ReadAllText(AgentPaths.Status);
        var root = JsonDocument.Parse(json).RootElement;
        var bridge = root.GetProperty("bridge");
        Assert.Equal("Glucose L1 above 3SD", bridge.GetProperty("hold")[0].GetProperty("text").GetString());
        var listener = bridge.GetProperty("listeners")[0];
        // No traffic passed, so both sums stay zero.
        Assert.Equal(0, listener.GetProperty("qc_forwarded").GetInt64() + listener.GetProperty("messages_seen").GetInt64());
        var pipeline = bridge.GetProperty("pipeline");
        Assert.Equal(0, pipeline.GetProperty("stored").GetInt64() + pipeline.GetProperty("duplicates").GetInt64());
        Assert.False(pipeline.GetProperty("ready").GetBoolean());
        Assert.True(root.GetProperty("written_at").TryGetDateTimeOffset(out _));
        Assert.Equal("2.0.0", root.GetProperty("update").GetProperty("offered").GetString());
        Assert.Contains("ready", root.GetProperty("update").GetProperty("phase").GetString());
        Assert.Equal(JsonValueKind.Array, root.GetProperty("summary").ValueKind);
        // The regex allows whitespace, so both indented and compact JSON match.
        Assert.Matches("\"registered\":\\s*false", json);   // no token here; MainWindow matches this text
    }
}
