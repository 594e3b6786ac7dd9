using System.Collections.Generic;
using System.Linq;
using ZalmeVel.Service.Cloud;

namespace ZalmeVel.Service.Workers;

/// <summary>
/// Shared holder for the latest connection configuration received by HeartbeatWorker.
/// Other workers (AnalyzerListenerSupervisor, FetchPollWorker, StatusReporter and others) read it;
/// only HeartbeatWorker writes.
/// </summary>
public sealed class ConnectionSnapshot
{
    private readonly object _gate = new();
    private IReadOnlyList<AgentConnection> _connections = System.Array.Empty<AgentConnection>();

    /// <summary>Number of currently-enabled connections.</summary>
    public int Count { get { lock (_gate) return _connections.Count; } }

    /// <summary>Latest list, copied defensively.</summary>
    public IReadOnlyList<AgentConnection> Current { get { lock (_gate) return _connections; } }

    /// <summary>Replace the contents atomically. Called by HeartbeatWorker.</summary>
    public void Replace(IEnumerable<AgentConnection> next)
    {
        // The input is materialized outside the lock so a slow or lazy enumerable never holds
        // readers up; the array is never mutated after this point, so returning it without copying
        // is consistent.
        var copy = next.ToArray();
        lock (_gate) _connections = copy;
    }
}
