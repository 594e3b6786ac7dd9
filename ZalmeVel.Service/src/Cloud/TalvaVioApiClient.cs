using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZalmeVel.Core;
using ZalmeVel.Service.Security;
using ZalmeVel.Service.Workers;

namespace ZalmeVel.Service.Cloud;

/// <summary>
/// The agent's calls to talvavio.com. Every call goes to the saved cloud address (or the default),
/// only when TrustedHosts accepts it, with the stored token as Bearer.
/// Paths, relative to the cloud address:
///   POST agent/register            {code, machine_name, agent_version}          -> RegisterResponse
///   POST agent/heartbeat           {agent_version, connection_count, diagnostics} -> HeartbeatResponse
///   POST agent/messages            AgentMessagesPushBody                       -> {"results":[{uid, receipt}]}
///   GET  agent/fetch-requests                                                  -> {"data":[FetchRequestRow]}
///   POST agent/fetch-results/{id}  {status, messages, error}
///   POST agent/range-results/{id}  {status, rows, messages, error}
///   POST agent/reconcile           {uids}                                      -> {"missing":[uid]}
///   POST agent/events              {events:[...]}
///   POST agent/diagnostics         {diagnostics_request_id, context}
///   POST agent/support             the support zip (application/zip)
/// </summary>
public sealed class TalvaVioApiClient
{
    public const string DefaultBase = "https://talvavio.com/api/v1/";

    /// <summary>
    /// One handler for every cloud call. It follows no redirect, so the Bearer token never goes to
    /// an address that was not checked.
    /// </summary>
    public static readonly HttpMessageHandler Shared = new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    private static readonly HttpClient Http = new(Shared, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(60) };

    private readonly TokenStore _tokens;

    public TalvaVioApiClient(TokenStore tokens) => _tokens = tokens;

    /// <summary>The saved cloud address (secure/, then the legacy copy), else the default.</summary>
    public static string BaseAddress
    {
        get
        {
            foreach (var f in new[] { AgentPaths.Endpoint, AgentPaths.LegacyEndpoint })
            {
                try
                {
                    var s = File.Exists(f) ? File.ReadAllText(f).Trim() : "";
                    if (s != "") return s.EndsWith('/') ? s : s + "/";
                }
                catch { /* unreadable: try the next */ }
            }
            return DefaultBase;
        }
    }

    public async Task<RegisterResponse> RegisterAsync(string code, CancellationToken ct = default)
    {
        using var resp = await SendAsync(HttpMethod.Post, "agent/register",
            new { code, machine_name = Environment.MachineName, agent_version = ThisAssembly.Version }, false, ct);
        return await ReadAsync<RegisterResponse>(resp, ct)
               ?? throw new InvalidOperationException("talvavio.com gave an empty registration answer");
    }

    public async Task<HeartbeatResponse?> HeartbeatAsync(string version, int connectionCount, CancellationToken ct,
        object? diagnosticsSnapshot = null)
    {
        using var resp = await SendAsync(HttpMethod.Post, "agent/heartbeat",
            new { agent_version = version, connection_count = connectionCount, diagnostics = diagnosticsSnapshot }, true, ct);
        return await ReadAsync<HeartbeatResponse>(resp, ct);
    }

    /// <summary>The caller reads the status and the receipts, so the response is handed back whole.</summary>
    public Task<HttpResponseMessage> PushMessagesAsync(AgentMessagesPushBody body, CancellationToken ct)
        => SendAsync(HttpMethod.Post, "agent/messages", body, true, ct, throwOnError: false);

    public async Task<IReadOnlyList<FetchRequestRow>> PollFetchRequestsAsync(CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, "agent/fetch-requests", null, true, ct);
        return (await ReadAsync<FetchPollEnvelope>(resp, ct))?.data ?? [];
    }

    public async Task SubmitFetchResultAsync(long id, string status, IReadOnlyList<NormalizedMessage>? messages,
        string? error, CancellationToken ct)
    {
        using var _ = await SendAsync(HttpMethod.Post, $"agent/fetch-results/{id}",
            new { status, messages = messages ?? [], error }, true, ct);
    }

    public async Task SubmitRangeResultAsync(long id, string status, int rows, int messages, string? error,
        CancellationToken ct)
    {
        using var _ = await SendAsync(HttpMethod.Post, $"agent/range-results/{id}",
            new { status, rows, messages, error }, true, ct);
    }

    /// <summary>The uids talvavio.com does not hold, or null when it gave no usable answer.</summary>
    public async Task<IReadOnlyList<string>?> ReconcileAsync(IReadOnlyList<string> uids, CancellationToken ct)
    {
        try
        {
            using var resp = await SendAsync(HttpMethod.Post, "agent/reconcile", new { uids }, true, ct);
            return (await ReadAsync<ReconcileAnswer>(resp, ct))?.missing;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    public async Task ReportEventAsync(object body, CancellationToken ct)
    {
        using var _ = await SendAsync(HttpMethod.Post, "agent/events", body, true, ct);
    }

    /// <returns>true once talvavio.com accepted the report.</returns>
    public async Task<bool> PostDiagnosticsAsync(object body, CancellationToken ct)
    {
        using var _ = await SendAsync(HttpMethod.Post, "agent/diagnostics", body, true, ct);
        return true;
    }

    /// <summary>Sends the support zip; throws when it was not accepted.</summary>
    public async Task UploadSupportBundleAsync(string zipPath, CancellationToken ct)
    {
        using var content = new ByteArrayContent(await File.ReadAllBytesAsync(zipPath, ct));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        using var _ = await SendAsync(HttpMethod.Post, "agent/support", content, true, ct);
    }

    private sealed record ReconcileAnswer(IReadOnlyList<string>? missing);

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, bool auth,
        CancellationToken ct, bool throwOnError = true)
    {
        var baseAddress = BaseAddress;
        if (!TrustedHosts.IsTrusted(baseAddress, out var why))
            throw new InvalidOperationException($"cloud address {baseAddress} refused: {why}");
        var req = new HttpRequestMessage(method, new Uri(new Uri(baseAddress), path));
        if (auth)
        {
            var token = _tokens.Read();
            if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("not registered (no token on this PC)");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        req.Headers.UserAgent.ParseAdd("ZalmeVel/" + ThisAssembly.Version);
        if (body is HttpContent c) req.Content = c;
        else if (body is not null) req.Content = JsonContent.Create(body, body.GetType());

        var resp = await Http.SendAsync(req, ct);
        if (throwOnError && !resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            resp.Dispose();
            // The status code leads the message: callers look for "401" to tell a revoked token.
            throw new HttpRequestException($"{(int)resp.StatusCode} {resp.ReasonPhrase} from {path}: {Trunc(text, 200)}",
                null, resp.StatusCode);
        }
        return resp;
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        var text = await resp.Content.ReadAsStringAsync(ct);
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text);
    }

    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];
}
