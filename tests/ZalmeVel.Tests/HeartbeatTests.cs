using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using ZalmeVel.Service;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Control;
using ZalmeVel.Service.Diag;
using ZalmeVel.Service.Security;
using ZalmeVel.Service.Tap;
using ZalmeVel.Service.Workers;

namespace ZalmeVel.Tests;

/// <summary>J5: HeartbeatWorker against a peer on 127.0.0.1, and the signed-settings rules.</summary>
[Collection(DataFolderCollection.Name)]
public sealed class HeartbeatTests : IDisposable
{
    private readonly TempDataDir _dir = new();
    private readonly CloudPeer _peer = new();
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public HeartbeatTests()
    {
        File.WriteAllText(AgentPaths.Endpoint, _peer.Base);
    }

    public void Dispose()
    {
        _peer.Dispose();
        _key.Dispose();
        _dir.Dispose();
    }

    /// <summary>Settings as the cloud packs them: base64 JSON and its P-256 signature made with the test's key.</summary>
    private (string Body, string Sig) Signed(long version, long agentId)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(new { version, agent_id = agentId, issued_at = "now", connections = Array.Empty<object>() });
        return (Convert.ToBase64String(body), Convert.ToBase64String(_key.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
    }

    private static AgentConnection Conn(long id) =>
        new(id, "Analyzer " + id, "generic_astm", "TCP", "Stream", null, null, "127.0.0.1", 5000, null, null, true, false, true, null, null);

    [Fact]
    public async Task Beat_from_the_cache_passes_requests_on_and_keeps_connections_when_settings_are_not_the_clouds()
    {
        File.WriteAllText(Path.Combine(_dir.Dir, "connections.cache"), JsonSerializer.Serialize(new[] { Conn(3) }));
        var (body, sig) = Signed(1, 41);   // signed with a key that is not the built-in one
        _peer.Answer = (_, _) => (200, $$"""{"server_time":"now","pc_agent_instance_id":41,"connections":[],"pending_fetch_requests":0,"next_heartbeat_in_seconds":30,"verify_request":true,"support_request":true,"diag_request_id":7,"hold":[{"entry_id":"e1","text":"lot on hold","at":"today"}],"update":{"version":"2.0.0","url":"","sha256":"","now":false,"window_start":"01:00","window_end":"04:00","notes":"","channel":"stable"},"config_signed":"{{body}}","config_sig":"{{sig}}"}""");
        var tokens = new TokenStore();
        tokens.Write("tok-41");
        var (snapshot, diag, diagReq, update) = (new ConnectionSnapshot(), new AgentDiagnostics(), new DiagRequests(), new UpdateState());
        var verifyFlag = typeof(VerifyWorker).GetField("_requested", BindingFlags.NonPublic | BindingFlags.Static)!;
        var worker = new HeartbeatWorker(new TalvaVioApiClient(tokens), NullLogger<HeartbeatWorker>.Instance, snapshot, diag, tokens, diagReq, update);

        await worker.StartAsync(CancellationToken.None);
        await CloudPeer.Until(() => diag.Hold.Length > 0);
        await worker.StopAsync(CancellationToken.None);

        var beat = _peer.Got.First();
        Assert.Equal(("/agent/heartbeat", "Bearer tok-41"), (beat.Path, beat.Auth));
        Assert.Equal(1, (int?)JsonNode.Parse(beat.Body)!["connection_count"]);   // the cache was installed before the first beat
        Assert.True(diag.Registered);
        Assert.NotNull(diag.LastHeartbeatOkAt);
        Assert.Equal(1, verifyFlag.GetValue(null));
        verifyFlag.SetValue(null, 0);
        Assert.True(ControlSignals.TakeSupportBundle());
        Assert.Equal(7, diagReq.Take());
        Assert.Equal("2.0.0", update.Offered?.version);
        Assert.Equal("lot on hold", diag.Hold[0].text);
        // The built-in key refuses the test's signature: the cached connections stay in force.
        Assert.Equal(3, Assert.Single(snapshot.Current).id);
        Assert.True(diag.RunningOnCachedConfig);
        Assert.Contains("refused: signature does not match", diag.ConfigProblem);
        Assert.Null(ConfigSignature.LoadPin());
    }

    [Fact]
    public void Signed_settings_verify_only_with_the_key_for_this_agent_and_no_older_than_the_pin()
    {
        var pem = _key.ExportSubjectPublicKeyInfoPem();
        ConfigSignature.SavePin(5);

        var (body, sig) = Signed(5, 41);   // the applied version again still passes
        Assert.True(ConfigSignature.Verify(body, sig, 41, out var payload, out _, pem));
        Assert.Equal(5, payload!.version);

        var (other, otherSig) = Signed(6, 41);
        Assert.False(ConfigSignature.Verify(body, otherSig, 41, out payload, out var why, pem));
        Assert.Equal("signature does not match", why);
        Assert.False(ConfigSignature.Verify(other, otherSig, 99, out payload, out why, pem));
        Assert.Contains("not this one", why);
        var (older, olderSig) = Signed(4, 41);
        Assert.False(ConfigSignature.Verify(older, olderSig, 41, out payload, out why, pem));
        Assert.StartsWith("older settings (v4)", why);
        Assert.Null(payload);
    }
}
