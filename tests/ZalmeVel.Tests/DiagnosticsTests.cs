using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVel.Service;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Control;
using ZalmeVel.Service.Diag;
using ZalmeVel.Service.Tap;
using ZalmeVel.Service.Workers;

namespace ZalmeVel.Tests;

/// <summary>J15 check my connection and J16 undo, through DiagnosticsWorker as the host wires it.</summary>
[Collection(DataFolderCollection.Name)]
public sealed class DiagnosticsTests : IDisposable
{
    private readonly TempDataDir _dir = new();
    private readonly CloudPeer _peer = new();

    public DiagnosticsTests()
    {
        File.WriteAllText(AgentPaths.Endpoint, _peer.Base);
    }

    public void Dispose()
    {
        ControlSignals.TakeUndo(); ControlSignals.TakeDiagnostics();
        _peer.Dispose();
        _dir.Dispose();
    }

    // A journal that cannot be read keeps its earlier undo records when a change is added.
    [Fact]
    public void Journal_that_cannot_be_read_is_not_overwritten_by_a_new_change()
    {
        var file = Path.Combine(AgentPaths.BaseDir, "changes.json");
        File.WriteAllText(file, "[{\"At\":\"2026-12-01T10:00:00+00:00\",\"Key\":\"fw-port-5100\"");
        ChangeJournal.Add("sleep-ac", "Stopped the PC from sleeping", "powercfg", "/change standby-timeout-ac 30");
        Assert.StartsWith("[{\"At\"", File.ReadAllText(file));
        Assert.Contains("fw-port-5100", File.ReadAllText(file));
    }

    // A SQL Server table outside dbo is listed as schema.table; the query names the two apart.
    [Fact]
    public void Scout_query_names_the_schema_and_the_table_apart()
    {
        var s = DataSourceScout.Suggest("lab.QcResults", [new("RunDate", true, false), new("Result", false, true)], 5)!;
        Assert.EndsWith(" FROM [lab].[QcResults]", s.Query);
    }

    [Fact]
    public async Task Undo_reverses_each_change_once_then_the_run_writes_and_uploads_the_report()
    {
        var sp = new ServiceCollection().AddLogging().AddHttpClient()
            .AddSingleton<TokenStore>().AddSingleton<TalvaVioApiClient>().AddSingleton<ConnectionSnapshot>()
            .AddSingleton<AgentDiagnostics>().AddSingleton<DiagRequests>().AddSingleton<DiagnosticsRunner>()
            .AddSingleton<DiagnosticsWorker>().BuildServiceProvider();
        sp.GetRequiredService<TokenStore>().Write("tok-9");
        // A change whose undo command leaves a line per run, and a serial override with its journal entry.
        var ran = Path.Combine(_dir.Dir, "undo-ran");
        ChangeJournal.Add("fw-port-5100", "Opened port 5100", "sh", $"-c \"echo x >> {ran}\"");
        LocalOverrides.Set(7, new LocalOverrides.SerialLine(19200, 8, "none", "1", 1, false));
        ChangeJournal.Add("serial-override:7", "Serial line settings for Analyzer are being found automatically");
        ControlSignals.RequestUndo();
        ControlSignals.RequestDiagnostics();

        var worker = sp.GetRequiredService<DiagnosticsWorker>();
        await worker.StartAsync(default);
        // The worker looks at its signals every 10 s; a run here takes well under a second (no network).
        await CloudPeer.Until(() => _peer.Got.Any(g => g.Path == "/agent/diagnostics"), 20);
        await worker.StopAsync(default);

        Assert.Equal("x\n", File.ReadAllText(ran));
        Assert.Null(LocalOverrides.For(7));
        Assert.All(ChangeJournal.All(), e => Assert.True(e.Undone));
        Assert.Equal(0, ChangeJournal.UndoAll());
        Assert.Equal("x\n", File.ReadAllText(ran));

        // The keys the Configurator's diagnostics card reads.
        var rep = JsonDocument.Parse(File.ReadAllText(DiagnosticsWorker.ReportPath)).RootElement;
        Assert.True(DateTimeOffset.Now - rep.GetProperty("at").GetDateTimeOffset() < TimeSpan.FromSeconds(30));
        Assert.Equal("lab_pc", rep.GetProperty("trigger").GetString());
        var checks = rep.GetProperty("checks").EnumerateArray().ToList();
        var statuses = checks.Select(c => c.GetProperty("status").GetString()).ToList();
        Assert.Equal(statuses.Contains("fail") ? "fail" : statuses.Contains("warn") ? "warn" : "pass", rep.GetProperty("overall").GetString());
        foreach (var c in checks)
            foreach (var k in new[] { "status", "title_en", "title_hi", "advice_en", "advice_hi" })
                Assert.Equal(JsonValueKind.String, c.GetProperty(k).ValueKind);
        var ids = checks.Select(c => c.GetProperty("id").GetString()).ToList();
        Assert.Equal(["registered", "internet", "lan", "connections"], ids.Where(i => i != "disk"));   // Windows-only steps skipped
        Assert.Equal(JsonValueKind.Array, rep.GetProperty("port_changes").ValueKind);
        Assert.Equal(JsonValueKind.Array, rep.GetProperty("instructions").ValueKind);
        Assert.Empty(rep.GetProperty("changes").EnumerateArray());   // undo ran first: the report shows the after-state

        // The internet check pings the saved cloud address, not the default one.
        Assert.Contains(_peer.Got, g => g.Path == "/app/api/agent/ping.php");
        var (_, auth, body) = _peer.Got.Single(g => g.Path.EndsWith("agent/diagnostics"));
        Assert.Equal("Bearer tok-9", auth);
        var up = JsonDocument.Parse(body).RootElement;
        Assert.Equal(JsonValueKind.Null, up.GetProperty("diagnostics_request_id").ValueKind);
        Assert.Equal(rep.GetProperty("at").GetString(), up.GetProperty("context").GetProperty("at").GetString());
    }
}
