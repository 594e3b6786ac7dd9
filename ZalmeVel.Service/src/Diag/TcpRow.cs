/*
 * Immutable record of one TCP entry: endpoints, state text, owning process id.
 */
using System.Net;

namespace ZalmeVel.Service.Diag;

public sealed record TcpRow(IPEndPoint Local, IPEndPoint Remote, string State, int Pid);
