// A stand-in for the TalvaVio cloud, which is not rebuilt here. It answers exactly the calls that
// TalvaVioApiClient makes, plus RawForwarder's ingest POST, computing each answer from its own
// in-memory state and an optional state file, and writes what it receives into its data folder as
// JSON lines so a run can be read afterwards. It holds no key of the cloud's, so it never sends
// signed settings.
//
// Settings (command line --name value, or environment TALVAVIO_STUB_NAME):
//   --urls   http://127.0.0.1:PORT (loopback only; default http://127.0.0.1:5080)
//   --data   data folder for the received calls (default ./talvavio-data)
//   --codes  registration codes it accepts, comma separated
//   --files  folder served under /files/ (e.g. an installer an update offer points at)
//   --state  state file read on each call (default DATA/state.json), for example
//            {"fetch_requests":[{...FetchRequestRow...}], "verify_request":true, "support_request":true,
//             "diag_request_id":7, "update":{...UpdateOffer...}, "hold":[{...QcHold...}],
//             "next_heartbeat_in_seconds":30}
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("TALVAVIO_STUB_");
builder.Configuration.AddCommandLine(args);
var cfg = builder.Configuration;
if (string.IsNullOrEmpty(cfg["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var data = Path.GetFullPath(cfg["data"] ?? "talvavio-data");
Directory.CreateDirectory(data);
var codes = (cfg["codes"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
var stateFile = cfg["state"] ?? Path.Combine(data, "state.json");

var agents = new ConcurrentDictionary<string, long>();   // token -> agent id
var stored = new ConcurrentDictionary<string, byte>();    // uids received by push or ingest
var given = new ConcurrentDictionary<string, byte>();     // one-shot requests already handed to an agent
long nextAgent = 1000;
var writeLock = new object();

var app = builder.Build();
if (cfg["files"] is { } files)
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(files)),
        RequestPath = "/files",
        ServeUnknownFileTypes = true,
    });

// The agent id behind the request's Bearer token, or null for a token it never minted.
long? AgentOf(HttpRequest r)
{
    var h = r.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ") && agents.TryGetValue(h[7..], out var id) ? id : null;
}

// Appends one JSON line to DATA/name.jsonl.
void Write(string name, long? agent, object? body)
{
    var line = JsonSerializer.Serialize(new { at = DateTimeOffset.Now, agent, body });
    lock (writeLock) File.AppendAllText(Path.Combine(data, name + ".jsonl"), line + "\n");
}

// The state file is read on each call, so it can be edited while the stand-in runs.
JsonObject State()
{
    try { return File.Exists(stateFile) ? JsonNode.Parse(File.ReadAllText(stateFile)) as JsonObject ?? new() : new(); }
    catch (JsonException) { return new(); }
}

// Fetch requests from the state that this agent has not been handed yet.
List<JsonNode> PendingFetch(JsonObject s, long agent) =>
    (s["fetch_requests"] as JsonArray ?? []).OfType<JsonNode>()
        .Where(r => !given.ContainsKey($"{agent}:fetch:{r["id"]}")).ToList();

// A request flag is handed to each agent once, so a heartbeat does not repeat it.
bool Once(long agent, string key) => given.TryAdd($"{agent}:{key}", 0);

// Answers each uid "stored" the first time and "duplicate" after.
string Receipt(string uid) => stored.TryAdd(uid, 0) ? "stored" : "duplicate";

app.MapPost("/agent/register", (JsonObject body) =>
{
    var code = (string?)body["code"] ?? "";
    Write("register", null, body);
    if (!codes.Contains(code)) return Results.Json(new { error = "unknown registration code" }, statusCode: 422);
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    var id = Interlocked.Increment(ref nextAgent);
    agents[token] = id;
    return Results.Json(new
    {
        pc_agent_instance_id = id, lab_id = 1, machine_name = (string?)body["machine_name"] ?? "", token,
        token_abilities = new[] { "agent" }, heartbeat_interval_seconds = 60, fetch_poll_interval_seconds = 30,
    });
});

app.MapPost("/agent/heartbeat", (HttpRequest req, JsonObject body) =>
{
    if (AgentOf(req) is not { } agent) return Results.Unauthorized();
    Write("heartbeat", agent, body);
    var s = State();
    var answer = new JsonObject
    {
        ["server_time"] = DateTimeOffset.Now.ToString("o"),
        ["pc_agent_instance_id"] = agent,
        ["connections"] = new JsonArray(),
        ["pending_fetch_requests"] = PendingFetch(s, agent).Count,
        ["next_heartbeat_in_seconds"] = s["next_heartbeat_in_seconds"]?.DeepClone() ?? 60,
        ["verify_request"] = (bool?)s["verify_request"] == true && Once(agent, "verify"),
        ["support_request"] = (bool?)s["support_request"] == true && Once(agent, "support"),
        ["update"] = s["update"]?.DeepClone(),
        ["hold"] = s["hold"]?.DeepClone(),
    };
    if ((long?)s["diag_request_id"] is { } d && Once(agent, "diag:" + d)) answer["diag_request_id"] = d;
    return Results.Json(answer);
});

app.MapPost("/agent/messages", (HttpRequest req, JsonObject body) =>
{
    if (AgentOf(req) is not { } agent) return Results.Unauthorized();
    Write("messages", agent, body);
    var results = (body["messages"] as JsonArray ?? []).Select(m => (string?)m?["uid"]).OfType<string>()
        .Select(uid => new { uid, receipt = Receipt(uid) }).ToList();
    return Results.Json(new { results });
});

app.MapPost("/ingest", (HttpRequest req, JsonObject body) =>
{
    if (AgentOf(req) is not { } agent) return Results.Unauthorized();
    Write("ingest", agent, body);
    if ((string?)body["uid"] is not { } uid) return Results.Json(new { receipt = "rejected", error = "no uid" });
    var answer = new JsonObject { ["uid"] = uid, ["receipt"] = Receipt(uid) };
    // Written exactly as "test":true (no space): RawForwarder matches that text.
    if ((bool?)body["test"] == true) answer["test"] = true;
    return Results.Json(answer);
});

app.MapGet("/agent/fetch-requests", (HttpRequest req) =>
{
    if (AgentOf(req) is not { } agent) return Results.Unauthorized();
    var rows = PendingFetch(State(), agent);
    foreach (var r in rows) Once(agent, $"fetch:{r["id"]}");
    if (rows.Count > 0) Write("fetch-requests", agent, rows);
    return Results.Json(new { data = rows });
});

foreach (var kind in new[] { "fetch-results", "range-results" })
    app.MapPost($"/agent/{kind}/{{id:long}}", (HttpRequest req, long id, JsonObject body) =>
    {
        if (AgentOf(req) is not { } agent) return Results.Unauthorized();
        body["id"] = id;
        Write(kind, agent, body);
        return Results.Json(new { ok = true });
    });

app.MapPost("/agent/reconcile", (HttpRequest req, JsonObject body) =>
{
    if (AgentOf(req) is not { } agent) return Results.Unauthorized();
    Write("reconcile", agent, body);
    var missing = (body["uids"] as JsonArray ?? []).Select(u => (string?)u).OfType<string>()
        .Where(u => !stored.ContainsKey(u)).ToList();
    return Results.Json(new { missing });
});

foreach (var kind in new[] { "events", "diagnostics" })
    app.MapPost($"/agent/{kind}", (HttpRequest req, JsonObject body) =>
    {
        if (AgentOf(req) is not { } agent) return Results.Unauthorized();
        Write(kind, agent, body);
        return Results.Json(new { ok = true });
    });

app.MapPost("/agent/support", async (HttpRequest req) =>
{
    if (AgentOf(req) is not { } agent) return Results.Unauthorized();
    var dir = Directory.CreateDirectory(Path.Combine(data, "support")).FullName;
    var file = Path.Combine(dir, $"{agent}-{DateTime.UtcNow:yyyyMMddHHmmssfff}.zip");
    await using (var f = File.Create(file)) await req.Body.CopyToAsync(f);
    Write("support", agent, new { file, bytes = new FileInfo(file).Length });
    return Results.Json(new { ok = true });
});

app.Run();
