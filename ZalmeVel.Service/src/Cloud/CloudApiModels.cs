using ZalmeVel.Service.Workers;

namespace ZalmeVel.Service.Cloud;

/// <summary>
/// Agent ⇄ Cloud wire models.
/// </summary>

public sealed record RegisterResponse(
    long pc_agent_instance_id,
    long lab_id,
    string machine_name,
    string token,
    string[] token_abilities,
    int heartbeat_interval_seconds,
    int fetch_poll_interval_seconds);

/// <summary>
/// The time stays a raw string and is never parsed here.
/// </summary>
public sealed record QcHold(string entry_id, string text, string at);

public sealed record HeartbeatResponse(
    string server_time,
    long pc_agent_instance_id,
    AgentConnection[] connections,
    int pending_fetch_requests,
    int next_heartbeat_in_seconds)
{
    /// <summary>
    /// Optional fields use init properties, so a reply that omits them still deserializes and
    /// leaves them null.
    /// </summary>
    public long? diag_request_id { get; init; }
    public UpdateOffer? update { get; init; }

    /// <summary>
    /// Day-level holds set on this lab. <c>text</c> is the reason,
    /// <c>entry_id</c> identifies the entry and <c>at</c> its time.
    /// </summary>
    public QcHold[]? hold { get; init; }

    /// <summary>
    /// The signed config and its signature are separate nullable strings, so either can arrive
    /// without the other.
    /// </summary>
    public string? config_signed { get; init; }
    public string? config_sig { get; init; }
    /// <summary>
    /// Absent flags read as false, so older replies never trigger a verify or support request.
    /// </summary>
    public bool verify_request { get; init; }

    public bool support_request { get; init; }
}

/// <summary>
/// /fetch-results envelope: the rows arrive in the <c>data</c> field.
/// </summary>
internal sealed record FetchPollEnvelope(IReadOnlyList<FetchRequestRow> data);
