namespace ZalmeVel.Service.Drivers;

/// <summary>
/// Desktop-agent'ın bir cihaz bağlantısı için (lokal admin panelinden) okuduğu config.
/// </summary>
public sealed record AgentConnectionContext(
    long   ConnectionId,
    string DriverId,
    string? QcSampleIdPattern,
    bool   AutoAcceptQc);
