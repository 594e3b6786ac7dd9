using ZalmeVel.Core;

namespace ZalmeVel.Service.Drivers;

/// <summary>
/// A parser for one analyzer family; host-query members are optional default-interface methods.
/// </summary>
public interface IDriver
{
    string Protocol { get; }
    /// <summary>
    /// Returns one message per R record; header, patient and terminator records add none.
    /// </summary>
    IReadOnlyList<NormalizedMessage> Parse(string rawPayload, AgentConnectionContext ctx);

    /// <summary>
    /// Host-query session for an on-demand fetch, or null when this driver has no host-query operation.
    /// Client-only drivers open the connection, send this, and wait for the results to come back on the
    /// same connection.
    /// </summary>
    string? BuildHostQuery(FetchRequestPayload request) => null;

    /// <summary>
    /// Streaming response matcher: receives the accumulated session text as it arrives and returns true
    /// once it is complete.
    /// </summary>
    Func<string, bool> BuildResponseMatcher(FetchRequestPayload request) => _ => true;
}
