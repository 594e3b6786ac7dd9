namespace ZalmeVel.Service.Transports;

/// <summary>
/// A transport that also supports writing bytes out — needed for analysers that
/// implement the ASTM handshake (service → analyser: ENQ, ACK/NAK, EOT).
/// </summary>
public interface IBidirectionalTransport : ITransport
{
    /// <summary>
    /// Takes an already framed message, so framing and control characters are the caller's job.
    /// </summary>
    Task WriteAsync(string framedMessage, CancellationToken ct);
}
