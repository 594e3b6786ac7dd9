using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ZalmeVel.Service;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Control;
using ZalmeVel.Service.Tap;

namespace ZalmeVel.Tests;

/// <summary>The Configurator's requests through ControlPipe.SendAsync to a running pipe (J2-J4, J14-J18).</summary>
[Collection(DataFolderCollection.Name)]
public sealed class ControlPipeTests : IDisposable
{
    private readonly TempDataDir _dir = new();
    private readonly CloudPeer _cloud = new();
    private readonly TokenStore _tokens;
    private readonly ControlPipe _pipe;

    public ControlPipeTests()
    {
        File.WriteAllText(AgentPaths.Endpoint, _cloud.Base);
        _cloud.Answer = (path, body) => path != "/agent/register" ? (200, "{}")
            : body.Contains("\"GOOD-CODE\"") ? (200, """{"pc_agent_instance_id":42,"lab_id":1,"machine_name":"pc","token":"tok-1","token_abilities":[],"heartbeat_interval_seconds":60,"fetch_poll_interval_seconds":60}""")
            : (422, """{"error":"code expired"}""");
        _tokens = new TokenStore();
        _pipe = new ControlPipe(_tokens, new TalvaVioApiClient(_tokens), NullLogger<ControlPipe>.Instance);
        _pipe.StartAsync(default).Wait();
    }

    public void Dispose()
    {
        _pipe.StopAsync(default).Wait();
        _cloud.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }

    private static async Task<JsonElement> Ask(object request)
    {
        using var d = await ControlPipe.SendAsync(request, TimeSpan.FromSeconds(5));
        return d.RootElement.Clone();
    }

    private static bool Ok(JsonElement r) => r.GetProperty("ok").GetBoolean();

    [Fact]
    public async Task Ping_and_register_store_the_token_and_forget_the_old_lab()
    {
        var pin = Path.Combine(AgentPaths.SecureDir, "config-signed.json");
        var verified = Path.Combine(AgentPaths.SecureDir, "verified.json");
        File.WriteAllText(pin, "{}");
        File.WriteAllText(verified, "{}");

        var ping = await Ask(new { action = "ping" });
        Assert.True(Ok(ping));
        Assert.False(ping.GetProperty("registered").GetBoolean());
        Assert.Equal(_cloud.Base, ping.GetProperty("api_base").GetString());

        var refused = await Ask(new { action = "register", code = "WRONG" });
        Assert.False(Ok(refused));
        Assert.Contains("422", refused.GetProperty("error").GetString());
        Assert.Null(_tokens.Read());

        var reg = await Ask(new { action = "register", code = "GOOD-CODE" });
        Assert.True(Ok(reg));
        Assert.Equal(42, reg.GetProperty("agent_id").GetInt64());
        Assert.Equal("tok-1", _tokens.Read());
        Assert.False(File.Exists(pin));
        Assert.False(File.Exists(verified));
        Assert.True((await Ask(new { action = "ping" })).GetProperty("registered").GetBoolean());
    }

    [Fact]
    public async Task Set_endpoint_saves_only_a_trusted_address()
    {
        Assert.True(Ok(await Ask(new { action = "set_endpoint", api_base = "http://127.0.0.1:9/api/v1/" })));
        Assert.Equal("http://127.0.0.1:9/api/v1/", File.ReadAllText(AgentPaths.Endpoint));

        var refused = await Ask(new { action = "set_endpoint", api_base = "https://example.org/api/v1/" });
        Assert.False(Ok(refused));
        Assert.Contains("not a talvavio.com address", refused.GetProperty("error").GetString());
        Assert.Equal("http://127.0.0.1:9/api/v1/", File.ReadAllText(AgentPaths.Endpoint));
    }

    [Fact]
    public async Task Each_signal_action_is_taken_once_by_its_worker()
    {
        foreach (var (action, take) in new (string, Func<bool>)[] {
                     ("diagnostics", ControlSignals.TakeDiagnostics), ("verify", ControlSignals.TakeVerify),
                     ("undo", ControlSignals.TakeUndo), ("support_bundle", ControlSignals.TakeSupportBundle),
                     ("update_now", ControlSignals.TakeUpdateNow) })
        {
            Assert.True(Ok(await Ask(new { action })), action);
            Assert.True(take(), action);
            Assert.False(take(), action);
        }
    }

    [Fact]
    public async Task Unknown_or_unreadable_requests_are_refused_and_no_agent_throws()
    {
        Assert.Contains("unknown action", (await Ask(new { action = "format_disk" })).GetProperty("error").GetString());
        Assert.False(Ok(await Ask("not an object")));
        Assert.True(Ok(await Ask(new { action = "ping" })));   // still serving after refusals

        await _pipe.StopAsync(default);
        await Assert.ThrowsAnyAsync<Exception>(() => ControlPipe.SendAsync(new { action = "ping" }, TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task Support_file_holds_the_agent_state_and_no_payload_folders()
    {
        _tokens.Write("tok-1");
        var expected = new[] { "public/status.json", "public/diagnostics.json", "public/logs/agent-2.log", "changes.json", "serial-overrides.json" };
        foreach (var f in expected.Concat(["public/logs/agent-1.log", "outbox.db", "spool/1.json", "spool/capture/1.bin", "secure/poct-inbox/1/r.xml"]))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_dir.Dir, f))!);
            File.WriteAllText(Path.Combine(_dir.Dir, f), "x");
        }
        File.SetLastWriteTimeUtc(Path.Combine(_dir.Dir, "public/logs/agent-1.log"), DateTime.UtcNow.AddDays(-1));
        var diag = new AgentDiagnostics();
        using var worker = new SupportBundleWorker(new TalvaVioApiClient(_tokens), diag);
        await worker.StartAsync(default);

        Assert.True(Ok(await Ask(new { action = "support_bundle" })));
        await CloudPeer.Until(() => diag.SupportBundleInfo is not null);
        await worker.StopAsync(default);

        Assert.Equal("/agent/support", _cloud.Got.Single().Path);
        using var zip = new ZipArchive(new MemoryStream(_cloud.LastBytes!));
        Assert.Equal(expected.Order(), zip.Entries.Select(e => e.FullName).Order());
        Assert.Contains("ok = True", diag.SupportBundleInfo!.ToString());
    }
}
