namespace ZalmeVel.Service.Cloud;

/// <summary>
/// Field names are snake_case, matching the JSON the cloud service sends, so renaming them changes
/// what binds. Transport fields left unused by the protocol are null.
/// </summary>
public sealed record AgentConnection(
    long id,
    string connection_name,
    string driver_id,
    string protocol,           // RS232 / TCP / File / JSON
    string connection_type,    // Stream / File
    string? serial_port,       // e.g. "COM3"
    int? baud_rate,
    string? tcp_host,
    int? tcp_port,
    string? file_watch_path,   // single file (legacy)
    string? file_pattern,      // glob e.g. "*.txt"
    bool auto_push_enabled,
    bool on_demand_fetch_enabled,
    bool auto_accept_qc,
    string? qc_sample_id_pattern,
    object? driver_config      // pass-through JSON for the driver plugin
);
