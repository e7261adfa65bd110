/*
 * Abstracts a WebSocket connection: connect to a URI with request headers, then exchange string
 * messages through send and receive.
 */
namespace TorraZo.Core.Networking;

/// <summary>Injectable WebSocket transport used by connection tests.</summary>
public interface IWebSocketTransport : IDisposable
{
    Task ConnectAsync(
        Uri uri,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken cancellationToken);

    Task SendAsync(string message, CancellationToken cancellationToken);

    Task<string> ReceiveAsync(CancellationToken cancellationToken);
}
