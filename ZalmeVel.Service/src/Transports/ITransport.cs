/*
 * Contract for a transport that opens, streams incoming text messages, and disposes
 * asynchronously.
 */
namespace ZalmeVel.Service.Transports;

public interface ITransport : IAsyncDisposable
{
    Task OpenAsync(CancellationToken ct);
    IAsyncEnumerable<string> ReadMessagesAsync(CancellationToken ct);
    string Description { get; }
}
