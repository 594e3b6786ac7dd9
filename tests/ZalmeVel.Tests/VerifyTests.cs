using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ZalmeVel.Service;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Control;
using ZalmeVel.Service.Tap;
using ZalmeVel.Service.Workers;

namespace ZalmeVel.Tests;

/// <summary>J14: the connection test record goes from VerifyWorker through RawForwarder to the connection's ingest address.</summary>
[Collection(DataFolderCollection.Name)]
public sealed class VerifyTests : IDisposable
{
    private readonly TempDataDir _dir = new();
    private readonly CloudPeer _peer = new();

    public void Dispose()
    {
        _peer.Dispose();
        _dir.Dispose();
    }

    [Fact]
    public async Task Stored_test_record_marks_the_pc_verified_and_a_refused_one_is_matched_to_the_pending_test()
    {
        // The first test record is stored and answered as a test; the next one is refused.
        int n = 0;
        _peer.Answer = (_, body) => Interlocked.Increment(ref n) == 1
            ? (200, $$"""{"receipt":"stored","test":true,"uid":"{{JsonNode.Parse(body)!["uid"]}}"}""")
            : (200, """{"receipt":"rejected"}""");
        new TokenStore().Write("tok");
        var diag = new AgentDiagnostics { Registered = true };
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var fwd = new RawForwarder(new TokenStore(), http, diag, NullLogger<RawForwarder>.Instance);
        var snapshot = new ConnectionSnapshot();
        snapshot.Replace([new AgentConnection(3, "bench", "", "HL7", "TCP", null, null, null, 5000, null, null,
            false, false, false, null, $$"""{"ingest_url":"{{_peer.Base}}lab/ingest"}""")]);
        var worker = new VerifyWorker(fwd, diag, snapshot, NullLogger<VerifyWorker>.Instance);

        ControlSignals.RequestVerify();
        await fwd.StartAsync(CancellationToken.None);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // The worker looks every 15 s: one pass sends the test record, the next finds it confirmed.
            await CloudPeer.Until(() => diag.VerifyStoredUid is not null, 20);
            var (path, _, body) = Assert.Single(_peer.Got);
            var sent = JsonNode.Parse(body)!;
            Assert.Equal("/lab/ingest", path);
            Assert.Equal((diag.PendingVerifyUid, true), ((string?)sent["uid"], (bool?)sent["test"]));
            Assert.StartsWith($"MSH|^~\\&|{VerifyWorker.TestSender}|", (string?)sent["raw"]);

            VerifyWorker.Request();   // taken by the pass that confirms the first test
            await CloudPeer.Until(() => diag.VerifyRejectedUid is not null, 20);
            Assert.NotNull(diag.VerifiedAt);
            Assert.Equal(diag.VerifyStoredUid, VerifyWorker.Load().verified_uid);
            Assert.Contains("Connection test passed", JsonSerializer.Serialize(diag.Snapshot()));
            // The refusal names the test in flight (the next pass fails it) and the record is not kept as a dead letter.
            Assert.Equal(diag.PendingVerifyUid, diag.VerifyRejectedUid);
            Assert.Empty(Directory.GetFiles(AgentPaths.Rejected));
            Assert.Empty(Directory.GetFiles(Path.Combine(AgentPaths.BaseDir, "spool"), "*.json"));
        }
        finally
        {
            await worker.StopAsync(CancellationToken.None);
            await fwd.StopAsync(CancellationToken.None);
        }
    }
}
