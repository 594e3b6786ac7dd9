using System.Text.Json;
using ZalmeVel.Service.Cloud;
using ZalmeVel.Service.Diag;

namespace ZalmeVel.Service.Tap;

// Concrete, fully-resolved configuration for one RawTap session. Built from a dispatched Connection;
// the defaults (ingest URL, qc_rule) mirror AgentConnection + TalvaVio LIS so a connection can describe
// "tap this equipment" with as little as { connection_type: TCP, tcp_port: 5201 }.
public sealed record TapConfig(long ConnectionId, string Name, string Protocol,
    string ConnectionType, string? SerialPort, int BaudRate, string? FilePath, string? FilePattern,
    TapDbConfig? Db,
    string ProxyMode,                      // "analyzer_client" (CAN / HL7 v2) or "analyzer_server" (ASTM)
    int? ListenPort, string? UpstreamHost, int? UpstreamPort,
    string ForwardFilter,                  // "qc_only" | "all" — whether the device feed is mirrored to the LIS upstream
    string IngestUrl,                      // the LIS ingest endpoint
    string QcRuleType, string? QcRuleValue,
    SerialSettings Serial,                 // serial framing + stability tuning (RawTap native RS-232 only)
    int? PassiveLocalPort = null,          // passive tap: localport — the analyzer's connect-to host:port
    string? PassiveRemoteIp = null,        // passive tap: remoteip
    int? PassiveRemotePort = null,         // passive tap: remoteport
    TapDbConfig? HistoryDb = null,         // optional DB3-style patient-history pull (results ⋈ demographics)
    string? QcSampleIdPattern = null)      // optional SID-matching regex (DB3 regex {bNN})
{
    /// <summary>
    /// Any ProxyMode other than "passive" in any casing counts as non-passive, including
    /// unrecognised values.
    /// </summary>
    public bool IsPassive => string.Equals(ProxyMode, "passive", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Both a non-blank host and a positive port are required. A null port counts as no upstream.
    /// </summary>
    public bool HasUpstream => !string.IsNullOrWhiteSpace(UpstreamHost) && UpstreamPort is > 0;

    /// <summary>Change-detection signature for hot-reload: any change to the wire-relevant fields cycles the tap.</summary>
    public string Signature =>
        $"{ConnectionType}|{SerialPort}|{BaudRate}|{FilePath}|{FilePattern}|{(Db is null ? "" : JsonSerializer.Serialize(Db))}|{ProxyMode}|{ListenPort}|{UpstreamHost}|{UpstreamPort}|{ForwardFilter}|{IngestUrl}|{QcRuleType}|{QcRuleValue}|{Protocol}|{Serial.Describe()}|{PassiveLocalPort}|{PassiveRemoteIp}|{PassiveRemotePort}|{(HistoryDb is null ? "" : JsonSerializer.Serialize(HistoryDb))}|{QcSampleIdPattern}";

    /// <summary>A connection is RawTap when the cloud explicitly says so ("pipeline":"raw" in driver_config),
    /// or HL7v2/TCP without an explicit pipeline (the resident-consumer pipeline drops self-acks/QRY^R02).</summary>
    public static bool IsRaw(AgentConnection c)
    {
        // A null connection_type stays null here.
        var ct = c.connection_type?.ToUpperInvariant();
        // Matching here is case-insensitive through the upper-cased copy. A null connection_type
        // gives a null ct and is rejected, even though From would default it to TCP.
        if (ct != "TCP" && ct != "SERIAL" && ct != "FILE" && ct != "DB") return false; // only raw-capable transports
        var dc = Obj(c.driver_config);
        // Only a string-valued pipeline is decisive. A non-"raw" string returns false even for
        // HL7v2/TCP, while a non-string or missing pipeline falls through to the protocol default.
        if (dc is { } e && e.TryGetProperty("pipeline", out var p) && p.ValueKind == JsonValueKind.String)
            return string.Equals(p.GetString(), "raw", StringComparison.OrdinalIgnoreCase);
        // No explicit pipeline. HL7 v2 over TCP → raw: the older resident-consumer behaviour (drop self-acks,
        // QRY^R02, transport keepalives) silently dropped most analyzers' query + result messages, so HL7v2
        // over TCP defaults to raw. (An explicit non-"raw" pipeline in driver_config is the only way back.)
        return string.Equals(c.protocol, "HL7v2", StringComparison.OrdinalIgnoreCase) && string.Equals(c.connection_type, "TCP", StringComparison.OrdinalIgnoreCase);
    }

    public static TapConfig From(AgentConnection c)
    {
        // If driver_config is missing or not an object, every Str, Int and DbConfig lookup returns
        // null and each field takes its default below.
        var dc = Obj(c.driver_config);
        string ruleType = "always_qc"; string? ruleValue = null;
        // The rule starts as always_qc with no value. A qc_rule that isn't an object is ignored,
        // and a non-string type keeps always_qc.
        if (dc is { } e && e.TryGetProperty("qc_rule", out var qr) && qr.ValueKind == JsonValueKind.Object)
        {
            if (qr.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String) ruleType = t.GetString() ?? ruleType;
            if (qr.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String) ruleValue = v.GetString();
        }

        // If the operator has a local Setup override for this serial connection, it wins over the
        // cloud row — local setups shouldn't get clobbered by a dispatch race.
        var db        = DbConfig("db");
        // Overrides are looked up only for SERIAL connections. When one exists, its Baud beats the
        // cloud baud_rate, and its data bits, parity and stop bits replace the cloud serial_*
        // fields. Handshake still comes from driver_config.
        var ov        = string.Equals(c.connection_type, "SERIAL", StringComparison.OrdinalIgnoreCase)
                        ? Diag.LocalOverrides.For(c.id) : null;
        // ListenPort comes from the connection's tcp_port column, not driver_config, so it is null
        // when the cloud row has none.
        return new TapConfig(
            ConnectionId: c.id,
            Name: string.IsNullOrWhiteSpace(c.connection_name) ? $"connection-{c.id}" : c.connection_name!,
            Protocol: c.protocol ?? "HL7v2",
            ConnectionType: c.connection_type?.ToUpperInvariant() ?? "TCP",
            SerialPort: c.serial_port,
            BaudRate: ov?.Baud ?? c.baud_rate ?? 9600,
            FilePath: c.file_watch_path,
            FilePattern: c.file_pattern,
            Db: db,
            ProxyMode: Str("proxy_mode") ?? "analyzer_client",
            ListenPort: c.tcp_port,
            UpstreamHost: Str("upstream_host"),
            UpstreamPort: Int("upstream_port"),
            ForwardFilter: Str("forward_filter") ?? "qc_only",
            IngestUrl: Str("ingest_url") ?? "https://talvavio.com/app/api/connect/ingest.php",
            QcRuleType: ruleType,
            QcRuleValue: ruleValue,
            Serial: ov is not null
                ? SerialSettings.From(ov.DataBits.ToString(), ov.Parity, ov.StopBits, Str("serial_handshake"))
                : SerialSettings.From(Str("serial_data_bits") ?? Int("serial_data_bits")?.ToString(),
                    Str("serial_parity"), Str("serial_stop_bits") ?? Int("serial_stop_bits")?.ToString(),
                    Str("serial_handshake")),
            PassiveLocalPort: Int("passive_local_port"),
            PassiveRemoteIp: Str("passive_remote_ip"),
            PassiveRemotePort: Int("passive_remote_port"),
            HistoryDb: DbConfig("history_db"),
            QcSampleIdPattern: c.qc_sample_id_pattern);

        // Numeric knobs are read as strings only when written as strings; numbers go through Int.
        string? Str(string k)
            => dc is { } o && o.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        // TryGetInt32 rejects fractions and values outside Int32, so 5201.5 or 3000000000 yields
        // null rather than throwing. For example, upstream_port 0 parses as 0, and HasUpstream
        // then treats it as absent.
        int? Int(string k)
            => dc is { } o && o.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : null;

        // Nested DB source: "db": { kind, host, port, database, user, pass, query, every_minutes, ...} in driver_config.
        TapDbConfig? DbConfig(string key)
        {
            if (!(dc is { } o && o.TryGetProperty(key, out var dbe) && dbe.ValueKind == JsonValueKind.Object)) return null;
            // Each field is read only if its JSON type matches, so a port or every_minutes written
            // as a string comes back null. every_minutes defaults to 15 when absent or
            // non-integer.
            return new TapDbConfig(DbStr("kind"), DbStr("host"), DbInt("port"), DbStr("database"),
                DbStr("user"), DbStr("pass"), DbStr("query"), DbInt("every_minutes") ?? 15,
                DbStr("watermark_column"), DbStr("date_column"), DbStr("time_column"));

            string? DbStr(string k) => dbe.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            int? DbInt(string k) => dbe.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : null;
        }
    }

    // Driver-config objects can arrive as a parsed JsonElement (normal) or as the raw source text —
    // handle both leniently.
    private static JsonElement? Obj(object? o) => o switch
    {
        JsonElement e when e.ValueKind == JsonValueKind.Object => e,
        string s when s.TrimStart().StartsWith('{') => JsonElement.Parse(s),
        _ => null,
    };
}
