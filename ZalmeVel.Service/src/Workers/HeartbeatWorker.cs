using System.Reflection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Diag;
using ZalmeVel.Service.Tap;
using ZalmeVel.Service.Control;
using ZalmeVel.Service.Security;

namespace ZalmeVel.Service.Workers;

/// <summary>
/// Keeps the agent registered with talvavio.com, adopts any changed config
/// (connections created or edited in the dashboard), and kicks off a verify poll the moment
/// a verify is requested. Until the first heartbeat lands, the other workers run off the
/// on-disk config cache, so the analyzer listeners keep working even when talvavio.com is unreachable.
/// The heartbeat also carries this agent's diagnostics, which is how the dashboard lets
/// support see a Clinic PC's problems without logging in.
/// </summary>
public sealed class HeartbeatWorker : BackgroundService
{
    /// <summary>
    /// Injected services stay fixed for the worker's lifetime; only the loop below changes state on
    /// them.
    /// </summary>
    private readonly TalvaVioApiClient _api;
    private readonly ILogger<HeartbeatWorker> _log;
    private readonly ConnectionSnapshot _snapshot;
    private readonly AgentDiagnostics _diag;
    private readonly ZalmeVel.Service.Cloud.TokenStore _tokens;
    private readonly DiagRequests _diagReq;
    private readonly UpdateState _update;

    public HeartbeatWorker(TalvaVioApiClient api, ILogger<HeartbeatWorker> log, ConnectionSnapshot snapshot, AgentDiagnostics diag, ZalmeVel.Service.Cloud.TokenStore tokens, DiagRequests diagReq, UpdateState update)
    {
        _update = update; _diagReq = diagReq; _tokens = tokens; _diag = diag;
        _api = api; _log = log; _snapshot = snapshot;
    }

    /// <summary>
    /// Runs until the host stops. Each pass makes one heartbeat, applies what it returns, then
    /// waits. Any failure only shortens the wait, so the loop never exits on an error.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var delay = TimeSpan.FromSeconds(60);

        // On a clinic PC the API can be unreachable for good (firewall, no internet): fall back
        // to the last config that worked so the listeners keep listening instead of standing idle.
        var cached = ConfigCache.Load();
        // The cache is installed only into an empty snapshot, so connections already loaded by the
        // time this worker starts are never overwritten with older disk data.
        if (cached is { Count: > 0 } && _snapshot.Count == 0)
        {
            _snapshot.Replace(cached);
            _diag.RunningOnCachedConfig = true;
            _log.LogInformation("Started with {N} cached connection(s)", cached.Count);
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The current connection count and a diagnostics snapshot go up with every beat,
                // so the dashboard sees the state from before this response is applied.
                var resp = await _api.HeartbeatAsync(ThisAssembly.Version, _snapshot.Count, stoppingToken,
                                                    _diag.Snapshot());
                // A null response counts as neither success nor failure: the diagnostics keep
                // their old values and the previous delay is reused.
                if (resp is not null)
                {
                    _diag.Registered = true;
                    _diag.LastHeartbeatOkAt = DateTimeOffset.Now;
                    _diag.LastHeartbeatError = null;
                    var accepted = AcceptConfig(resp);
                    if (accepted is not null)
                    {
                        // The live snapshot is replaced before the cache is written, so a failed
                        // cache write cannot hold back new settings.
                        _snapshot.Replace(accepted);
                        _diag.RunningOnCachedConfig = false;
                        ConfigCache.Save(accepted);
                    }
                    if (resp.verify_request) VerifyWorker.Request();
                    if (resp.support_request)
                        ZalmeVel.Service.Control.ControlSignals.RequestSupportBundle();
                    // Only positive ids are passed on; zero or a missing id means no diagnostics
                    // request.
                    if (resp.diag_request_id is { } drid && drid > 0) _diagReq.Request(drid);
                    _update.Offered = resp.update;
                    _diag.Hold = resp.hold ?? [];
                    // Clamped to at least 15 seconds, so a server reply of 0 or a negative number
                    // cannot turn this into a busy loop. For example, 5 becomes 15 and 120 stays
                    // 120.
                    delay = TimeSpan.FromSeconds(Math.Max(15, resp.next_heartbeat_in_seconds));
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Heartbeat failed; will retry");
                var token = _tokens.Read();
                // Registration is decided from the stored token here, because a failed call proves
                // nothing about whether the agent is registered.
                _diag.Registered = !string.IsNullOrEmpty(token);
                // the two causes have different fixes — say which: talvavio distinguishes
                // "token revoked" from a network/DNS error, and a blind "register again" just
                // gives a clerk a search string that doesn't exist.
                _diag.LastHeartbeatError = string.IsNullOrEmpty(token)
                    ? "not registered (no token on this PC)"
                    : ex.Message.Contains("401")
                        ? "token rejected by talvavio.com (revoked?) — generate a new token and register again"
                        : ex.Message;
                _diag.Event("warn", $"Heartbeat failed: {_diag.LastHeartbeatError}");
                delay = TimeSpan.FromSeconds(15);   // keep retrying so a transient outage self-heals
            }

            // Cancellation during the wait ends the worker quietly instead of surfacing as a
            // fault.
            try { await Task.Delay(delay, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>talvavio signs the connections it gives this agent. A signed response is
    /// verified before installing and its version is pinned. An unsigned response, or signed
    /// settings that this build cannot verify, keep the current config. Returns the list to
    /// install, or null to leave the current config untouched.</summary>
    private AgentConnection[]? AcceptConfig(HeartbeatResponse resp)
    {
        // The pin is read before verification, so the version comparison below is made against the
        // last version that was accepted.
        var pin = ConfigSignature.LoadPin();
        // Checked before any verification, so signed settings arriving at a build without the
        // verifier always leave the current config in place.
        if (resp.config_signed is not null && !ConfigSignature.Available)
        {
            // verifier not built into this build: the settings cannot be checked, keep the current ones.
            _diag.ConfigProblem = "settings from talvavio.com cannot be verified by this build";
            _diag.Event("error", $"{_diag.ConfigProblem} — keeping the current settings.");
            return null;
        }

        if (resp.config_signed is not null)
        {
            if (!ConfigSignature.Verify(resp.config_signed, resp.config_sig, resp.pc_agent_instance_id,
                                        out var signed, out var why, null))
            {
                _diag.ConfigProblem = $"settings from talvavio.com refused: {why}";
                _diag.Event("error", $"{_diag.ConfigProblem} — keeping the current settings.");
                return null;
            }
            // A null deserialization result becomes an empty array, so a verified empty list does
            // clear all connections.
            var conns = System.Text.Json.JsonSerializer.Deserialize<AgentConnection[]>(signed.connections.GetRawText())
                     ?? Array.Empty<AgentConnection>();
            // first contact or a new version: pin it and note it
            if (pin is null || pin.last_version != signed.version)
            {
                ConfigSignature.SavePin(signed.version);
                _diag.Event("info", $"Settings v{signed.version} from talvavio.com verified and applied.");
            }
            _diag.ConfigVersion = signed.version;
            _diag.ConfigAppliedAt = DateTimeOffset.Now;
            _diag.ConfigSigned = true;
            _diag.ConfigProblem = null;
            return conns;
        }

        // this PC never accepts unsigned config
        _diag.ConfigProblem = "talvavio.com sent unsigned settings; this PC accepts only signed settings — keeping the current ones";
        return null;
    }
}

/// <summary>the shipped version, read from the assembly's version attributes.</summary>
public static class ThisAssembly
{
    /// <summary>
    /// Computed once at type initialization and reused by every heartbeat.
    /// </summary>
    public static readonly string Version = ReadVersion();

    /// <summary>The <c>InformationalVersion</c> may carry build metadata after a <c>+</c>
    /// (e.g. <c>2.0.0-dev.422.3071620449+0aca7f…</c>); stop at the metadata separator so the
    /// heartbeat reports plain semver. Falls back to the assembly version.</summary>
    private static string ReadVersion()
    {
        var asm = typeof(ThisAssembly).Assembly;
        var info = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var cut = info.IndexOf('+');   // strip build metadata, keep the pre-release tag
            // Requires cut > 0, so a string that begins with '+' is returned unchanged rather than
            // as an empty version.
            return cut > 0 ? info[..cut] : info;
        }
        // ToString(3) keeps major.minor.build, which makes the fallback look like plain semver
        // too.
        return asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
