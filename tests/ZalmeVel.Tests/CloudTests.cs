using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ZalmeVel.Core;
using ZalmeVel.Outbox;
using ZalmeVel.Service;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Tap;
using ZalmeVel.Service.Workers;

namespace ZalmeVel.Tests;

/// <summary>The agent's cloud calls against a peer on 127.0.0.1 that the test plays.</summary>
[Collection(DataFolderCollection.Name)]
public sealed class CloudTests : IDisposable
{
    private readonly TempDataDir _dir = new();
    private readonly CloudPeer _peer = new();

    public CloudTests()
    {
        // How a run points the agent at a cloud of its own: the saved address (the peer sets the trusted host).
        File.WriteAllText(AgentPaths.Endpoint, _peer.Base);
    }

    public void Dispose()
    {
        _peer.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }

    [Fact]
    public async Task Register_sends_the_code_without_auth()
    {
        _peer.Answer = (_, _) => (200, """{"pc_agent_instance_id":41,"lab_id":2,"machine_name":"pc","token":"tok-41","token_abilities":[],"heartbeat_interval_seconds":60,"fetch_poll_interval_seconds":30}""");
        var tokens = new TokenStore();
        var api = new TalvaVioApiClient(tokens);

        var reg = await api.RegisterAsync("ABC123");

        Assert.Equal(41, reg.pc_agent_instance_id);
        var got = _peer.Got.ToArray();
        Assert.Equal(("/agent/register", null), (got[0].Path, got[0].Auth));
        Assert.Equal("ABC123", (string?)JsonNode.Parse(got[0].Body)!["code"]);
    }

    [Fact]
    public async Task Revoked_token_says_401_and_no_token_or_untrusted_address_is_never_sent()
    {
        _peer.Answer = (_, _) => (401, """{"error":"token revoked"}""");
        var tokens = new TokenStore();
        var api = new TalvaVioApiClient(tokens);
        tokens.Write("revoked");

        var revoked = await Assert.ThrowsAsync<HttpRequestException>(() => api.HeartbeatAsync("1.0.0", 0, CancellationToken.None));
        Assert.Contains("401", revoked.Message);   // what HeartbeatWorker and DiagnosticsRunner look for

        File.WriteAllText(AgentPaths.Endpoint, _peer.Base.Replace("127.0.0.1", "localhost"));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.HeartbeatAsync("1.0.0", 0, CancellationToken.None));
        Assert.Contains("refused", refused.Message);

        File.WriteAllText(AgentPaths.Endpoint, _peer.Base);
        tokens.Write("");
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => api.PollFetchRequestsAsync(CancellationToken.None));
        Assert.Contains("not registered", none.Message);
        Assert.Single(_peer.Got);
    }

    [Fact]
    public async Task Flush_marks_rows_by_their_receipts_and_sets_rejected_aside()
    {
        // The row's connection id picks the receipt; connection 4 gets none.
        string[] receipts = ["", "stored", "duplicate", "rejected"];
        _peer.Answer = (_, body) => (200, JsonSerializer.Serialize(new
        {
            results = JsonNode.Parse(body)!["messages"]!.AsArray()
                .Where(m => (int)m!["analyzerConnectionId"]! < 4)
                .Select(m => new { uid = (string?)m!["uid"], receipt = receipts[(int)m!["analyzerConnectionId"]!] }),
        }));
        new TokenStore().Write("tok");
        var sp = new ServiceCollection()
            .AddDbContext<OutboxContext>(o => o.UseSqlite("Data Source=" + AgentPaths.Db))
            .BuildServiceProvider();
        using (var scope = sp.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<OutboxContext>();
            db.Database.EnsureCreated();
            var qc = new NormalizedMessage("v1", DateTimeOffset.Now, MessageKinds.Qc, "GLU", null, "QC1", 5.1m,
                "mmol/L", null, null, null, null, Protocols.Astm);
            for (int c = 1; c <= 4; c++)
                db.Rows.Add(new OutboxRow { AnalyzerConnectionId = c, Protocol = "ASTM", RawPayload = "raw",
                    NormalizedJson = JsonSerializer.Serialize(new[] { qc }), ReceivedAt = DateTimeOffset.UtcNow });
            db.SaveChanges();
        }
        var worker = new OutboxFlushWorker(sp, new TalvaVioApiClient(new TokenStore()),
            NullLogger<OutboxFlushWorker>.Instance, new AgentDiagnostics());

        await worker.StartAsync(CancellationToken.None);
        List<OutboxRow> rows = [];
        await CloudPeer.Until(() =>
        {
            using var scope = sp.CreateScope();
            rows = scope.ServiceProvider.GetRequiredService<OutboxContext>().Rows.AsNoTracking().OrderBy(r => r.Id).ToList();
            return rows[0].FlushedAt is not null;
        });
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal(("/agent/messages", "Bearer tok"), (_peer.Got.First().Path, _peer.Got.First().Auth));
        Assert.All(rows.Take(3), r => Assert.NotNull(r.FlushedAt));
        Assert.Equal("rejected", rows[2].LastError);
        Assert.Contains("rejected by talvavio.com", File.ReadAllText(Assert.Single(Directory.GetFiles(AgentPaths.Rejected, "*-outbox-3.json"))));
        // No receipt: the row stays in the backlog for another try.
        Assert.Null(rows[3].FlushedAt);
        Assert.Equal("some results not stored yet", rows[3].LastError);
    }

    [Fact]
    public async Task Forwarder_keeps_an_item_without_receipt_and_moves_it_to_sent_once_stored()
    {
        _peer.Answer = (_, _) => (200, """{"ok":true}""");
        new TokenStore().Write("tok");
        var diag = new AgentDiagnostics();
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var fwd = new RawForwarder(new TokenStore(), http, diag, NullLogger<RawForwarder>.Instance);
        var spool = Path.Combine(AgentPaths.BaseDir, "spool");
        RawForwarder.SpoolItem Item(string uid) =>
            new(9, "astm", "R|1|^^^GLU|5.1", "tap", _peer.Base + "ingest", DateTimeOffset.Now) { uid = uid };

        await fwd.StartAsync(CancellationToken.None);
        Assert.True(fwd.Enqueue(Item("u1")));
        await CloudPeer.Until(() => diag.LastIngestResult is not null);
        Assert.Single(Directory.GetFiles(spool, "*.json"));

        _peer.Answer = (_, body) => (200, $$"""{"receipt":"stored","uid":"{{JsonNode.Parse(body)!["uid"]}}"}""");
        Assert.True(fwd.Enqueue(Item("u2")));   // wakes the forwarder out of its back-off
        await CloudPeer.Until(() => Directory.GetFiles(spool, "*.json").Length == 0);
        await fwd.StopAsync(CancellationToken.None);

        Assert.Equal(2, Directory.GetFiles(Path.Combine(spool, "sent"), "*.json").Length);
        // u1 was kept and sent again, ahead of the newer u2.
        var uids = _peer.Got.Select(g => (string?)JsonNode.Parse(g.Body)!["uid"]).ToList();
        Assert.Equal(["u1", "u2"], uids[^2..]);
        Assert.True(uids.Count(u => u == "u1") >= 2);
        var last = _peer.Got.Last();
        Assert.Equal(("/ingest", "Bearer tok"), (last.Path, last.Auth));
        Assert.Equal("R|1|^^^GLU|5.1", (string?)JsonNode.Parse(last.Body)!["raw"]);
    }

    // Items queued before the loop ran do not cut its backoff short once the cloud fails.
    [Fact]
    public async Task Forwarder_waits_out_its_backoff_however_many_items_are_queued()
    {
        _peer.Answer = (_, _) => (503, "{}");
        new TokenStore().Write("tok");
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var fwd = new RawForwarder(new TokenStore(), http, new AgentDiagnostics(), NullLogger<RawForwarder>.Instance);
        for (var i = 0; i < 5; i++)
            Assert.True(fwd.Enqueue(new RawForwarder.SpoolItem(9, "astm", "R|1", "tap", _peer.Base + "ingest", DateTimeOffset.Now) { uid = "u" + i }));

        await fwd.StartAsync(CancellationToken.None);
        await CloudPeer.Until(() => !_peer.Got.IsEmpty);
        await Task.Delay(1500);
        await fwd.StopAsync(CancellationToken.None);
        Assert.Single(_peer.Got);
    }

    [Fact]
    public async Task Reconcile_moves_back_into_the_spool_what_the_cloud_says_it_misses()
    {
        _peer.Answer = (_, _) => (200, """{"missing":["u2"]}""");
        new TokenStore().Write("tok");
        var diag = new AgentDiagnostics { Registered = true };
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var fwd = new RawForwarder(new TokenStore(), http, diag, NullLogger<RawForwarder>.Instance);
        var sent = Path.Combine(AgentPaths.BaseDir, "spool", "sent");
        Directory.CreateDirectory(sent);
        foreach (var uid in new[] { "u1", "u2" })
            File.WriteAllText(Path.Combine(sent, $"20261201120000000-{uid}.json"), JsonSerializer.Serialize(
                new RawForwarder.SpoolItem(9, "astm", "R|1", "tap", _peer.Base + "ingest", DateTimeOffset.Now) { uid = uid }));

        var requeued = await new ReconcileWorker(new TalvaVioApiClient(new TokenStore()), fwd, diag,
            NullLogger<ReconcileWorker>.Instance).RunOnce(CancellationToken.None);

        Assert.Equal(1, requeued);
        Assert.Equal(["u1", "u2"], JsonSerializer.Deserialize<string[]>(JsonNode.Parse(_peer.Got.Single().Body)!["uids"]!.ToJsonString())!.Order());
        Assert.Equal("20261201120000000-u2.json", Path.GetFileName(Assert.Single(Directory.GetFiles(Path.Combine(AgentPaths.BaseDir, "spool"), "*.json"))));
        Assert.Equal("20261201120000000-u1.json", Path.GetFileName(Assert.Single(Directory.GetFiles(sent, "*.json"))));
        Assert.Equal(1, diag.LastReconcileRequeued);
    }
}
