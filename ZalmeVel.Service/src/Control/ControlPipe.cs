using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Security;
using ZalmeVel.Service.Workers;

namespace ZalmeVel.Service.Control;

/// <summary>
/// The Configurator's way in: the local pipe "ZalmeVel.Control" (off Windows .NET makes it a Unix
/// socket in the temp folder). One JSON object per line each way, one request per connection,
/// served one after another for as long as the host runs.
/// Actions: ping, register {code}, set_endpoint {api_base}, diagnostics, verify, undo,
/// support_bundle, update_now. Every answer carries ok; a refusal carries error, and code
/// "admin_required" when a file could not be written for want of rights.
/// </summary>
public sealed class ControlPipe : BackgroundService
{
    public const string PipeName = "ZalmeVel.Control";
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly TokenStore _tokens;
    private readonly TalvaVioApiClient _api;
    private readonly ILogger<ControlPipe> _log;

    public ControlPipe(TokenStore tokens, TalvaVioApiClient api, ILogger<ControlPipe> log)
    { _tokens = tokens; _api = api; _log = log; }

    /// <summary>Sends one request and reads the answer; throws on timeout or when no agent answers.</summary>
    public static async Task<JsonDocument> SendAsync(object request, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(cts.Token);
        await pipe.WriteAsync(Utf8.GetBytes(JsonSerializer.Serialize(request) + "\n"), cts.Token);
        using var reader = new StreamReader(pipe, Utf8);
        var line = await reader.ReadLineAsync(cts.Token) ?? throw new IOException("the agent closed the pipe without an answer");
        return JsonDocument.Parse(line);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Once per agent start: a token the tray protected per user is re-protected for the service.
        _tokens.NormalizeForService();
        var server = Create();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await server.WaitForConnectionAsync(ct);
                // The next instance opens before this one closes: off Windows, closing the last
                // instance resets a client that connected in between.
                await using var current = server;
                server = Create();
                try
                {
                    using var reader = new StreamReader(current, Utf8, false, 1024, leaveOpen: true);
                    var reply = await HandleAsync(await reader.ReadLineAsync(ct), ct);
                    await current.WriteAsync(Utf8.GetBytes(JsonSerializer.Serialize(reply) + "\n"), ct);
                    // Closing a Windows pipe before the client has read drops the unread answer.
                    if (OperatingSystem.IsWindows()) current.WaitForPipeDrain();
                }
                catch (Exception ex) when (!ct.IsCancellationRequested) { _log.LogWarning(ex, "Control pipe request failed"); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally { await server.DisposeAsync(); }
    }

    private static NamedPipeServerStream Create()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The service runs as LocalSystem, and a pipe's default rights let other users only read:
        // the signed-in user's Configurator could not send a request.
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, 0, acl);
    }

    private async Task<object> HandleAsync(string? line, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(line ?? "");
            var r = doc.RootElement;
            switch (Str(r, "action"))
            {
                case "ping":
                    return new { ok = true, registered = !string.IsNullOrEmpty(_tokens.Read()), api_base = TalvaVioApiClient.BaseAddress };
                case "register":
                    var reg = await _api.RegisterAsync(Str(r, "code") ?? "", ct);
                    _tokens.Write(reg.token);
                    // The settings pin and the last connection test belong to the lab the PC leaves.
                    ConfigSignature.ResetPin();
                    VerifyWorker.Reset();
                    return new { ok = true, agent_id = reg.pc_agent_instance_id };
                case "set_endpoint":
                    var url = Str(r, "api_base");
                    if (!TrustedHosts.IsTrusted(url, out var why)) return new { ok = false, error = why };
                    File.WriteAllText(AgentPaths.Endpoint, url);
                    return new { ok = true };
                case "diagnostics": ControlSignals.RequestDiagnostics(); break;
                case "verify": ControlSignals.RequestVerify(); break;
                case "undo": ControlSignals.RequestUndo(); break;
                case "support_bundle": ControlSignals.RequestSupportBundle(); break;
                case "update_now": ControlSignals.RequestUpdateNow(); break;
                default: return new { ok = false, error = $"unknown action '{Str(r, "action")}'" };
            }
            return new { ok = true };
        }
        catch (UnauthorizedAccessException ex) { return new { ok = false, error = ex.Message, code = "admin_required" }; }
        catch (Exception ex) { return new { ok = false, error = ex.Message }; }
    }

    private static string? Str(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
