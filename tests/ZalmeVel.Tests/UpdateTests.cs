using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Tap;
using ZalmeVel.Service.Workers;

namespace ZalmeVel.Tests;

/// <summary>J18: an offered installer is fetched from the peer and checked; the first tick runs as the worker starts.</summary>
[Collection(DataFolderCollection.Name)]
public sealed class UpdateTests : IDisposable
{
    private readonly TempDataDir _dir = new();
    private readonly CloudPeer _peer = new() { Answer = (_, _) => (200, Installer) };
    private const string Installer = "not a real installer";
    private static readonly string Sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Installer))).ToLowerInvariant();

    public void Dispose()
    {
        _peer.Dispose();
        _dir.Dispose();
    }

    /// <summary>An offer whose install window lies hours away, so a ready installer is never run.</summary>
    private UpdateOffer Offer(string version, string sha, string url = "setup.exe") =>
        new(version, _peer.Base + url, sha, false, DateTime.Now.AddHours(2).ToString("HH:mm"),
            DateTime.Now.AddHours(3).ToString("HH:mm"), "", "stable");

    /// <summary>Starts a worker on the state, waits for its first tick to end, stops it.</summary>
    private static async Task<AgentDiagnostics> Tick(UpdateState state)
    {
        var diag = new AgentDiagnostics();
        var worker = new UpdateWorker(new TalvaVioApiClient(new TokenStore()), NullLogger<UpdateWorker>.Instance,
            new ConnectionSnapshot(), diag, state);
        await worker.StartAsync(CancellationToken.None);
        try { await CloudPeer.Until(() => diag.UpdateInfo is not null); }
        finally { await worker.StopAsync(CancellationToken.None); }
        return diag;
    }

    private static string Events(AgentDiagnostics d) => JsonSerializer.Serialize(d.Snapshot());

    [Fact]
    public async Task Trusted_offer_is_downloaded_checked_and_waits_for_its_window()
    {
        var state = new UpdateState { Offered = Offer("1.0.1", Sha) };

        var diag = await Tick(state);

        Assert.Equal("/setup.exe", Assert.Single(_peer.Got).Path);
        Assert.True(state.Ready("1.0.1"));
        Assert.Equal(Installer, File.ReadAllText(Path.Combine(UpdateWorker.UpdatesDir, "ZalmeVel-Setup-1.0.1.exe")));
        Assert.Equal("1.0.1 ready; waiting for the update window", state.Phase);
        Assert.Contains("Update 1.0.1 downloaded and verified", Events(diag));
    }

    [Fact]
    public async Task Wrong_checksum_or_missing_signature_is_refused_and_remembered_and_no_offer_is_fetched_again()
    {
        var state = new UpdateState { Offered = Offer("1.0.2", new string('0', 64)) };
        var diag = await Tick(state);
        Assert.True(state.FailedRecently("1.0.2"));
        Assert.Equal("checksum mismatch", state.LastError);
        Assert.Contains("failed its SHA-256 check", Events(diag));
        Assert.False(File.Exists(Path.Combine(UpdateWorker.UpdatesDir, "ZalmeVel-Setup-1.0.2.exe")));

        // Remembered on disk: the next start does not download that version again.
        await Tick(new UpdateState { Offered = state.Offered });
        Assert.Single(_peer.Got);

        // An offer that says signed is refused when the download carries no signature (off Windows no file does).
        state.Offered = Offer("1.0.3", Sha) with { signed = true };
        await Tick(state);
        Assert.Equal("expected a signed installer", state.LastError);
        Assert.False(state.Ready("1.0.3"));

        // The running version, and an address that is not trusted, are never fetched.
        state.Offered = Offer(ThisAssembly.Version, Sha);
        await Tick(state);
        state.Offered = Offer("1.0.4", Sha) with { url = _peer.Base.Replace("127.0.0.1", "localhost") + "setup.exe" };
        await Tick(state);
        Assert.StartsWith("installer address refused", state.LastError);
        Assert.Equal(2, _peer.Got.Count);
    }

    [Fact]
    public void Version_and_window_rules()
    {
        Assert.Equal("1.0.0", ThisAssembly.Version);   // the project's Version, what offers are compared with
        Assert.True(UpdateWorker.IsNewer("1.0.1", ThisAssembly.Version));
        Assert.True(UpdateWorker.IsNewer("3.1", "3.0.9"));
        Assert.False(UpdateWorker.IsNewer("3.1", "3.1.0"));
        Assert.False(UpdateWorker.IsNewer("3.1.0-beta", "3.1.0+abc"));
        Assert.False(UpdateWorker.IsNewer("latest", "1.0.0"));

        TimeSpan At(int h, int m = 0) => new(h, m, 0);
        Assert.True(UpdateWorker.InWindow("01:00", "04:00", At(1)));
        Assert.False(UpdateWorker.InWindow("01:00", "04:00", At(4)));
        Assert.True(UpdateWorker.InWindow("22:00", "02:00", At(23, 30)));
        Assert.True(UpdateWorker.InWindow("22:00", "02:00", At(1, 59)));
        Assert.False(UpdateWorker.InWindow("22:00", "02:00", At(12)));
        Assert.True(UpdateWorker.InWindow("soon", "later", At(2)));   // unreadable: 01:00-04:00
    }
}
