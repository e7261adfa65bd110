using System.Net.WebSockets;
using System.Text;

namespace TorraZo.Core.Networking;

/// <summary>
/// <see cref="IWebSocketTransport"/> over <see cref="ClientWebSocket"/>. A rejected upgrade surfaces as an
/// <see cref="HttpRequestException"/> carrying the HTTP status; a closed socket ends
/// <see cref="ReceiveAsync"/> with a <see cref="WebSocketException"/>.
/// </summary>
public sealed class ClientWebSocketTransport : IWebSocketTransport
{
    private const int ReceiveChunkSize = 4096;

    private readonly ClientWebSocket _socket = new();

    public async Task ConnectAsync(
        Uri uri,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken cancellationToken)
    {
        foreach (var header in headers)
        {
            _socket.Options.SetRequestHeader(header.Key, header.Value);
        }

        // Keeps the upgrade response's status, so a 401/402/403 can be told apart from a network fault.
        _socket.Options.CollectHttpResponseDetails = true;
        try
        {
            await _socket.ConnectAsync(uri, cancellationToken).ConfigureAwait(false);
        }
        catch (WebSocketException ex) when (_socket.HttpStatusCode != 0)
        {
            throw new HttpRequestException(
                $"WebSocket upgrade rejected with status {(int)_socket.HttpStatusCode}",
                ex,
                _socket.HttpStatusCode);
        }
    }

    public Task SendAsync(string message, CancellationToken cancellationToken)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        return _socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
    }

    /// <summary>
    /// Returns the next whole message, however many frames it spans.
    /// </summary>
    public async Task<string> ReceiveAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[ReceiveChunkSize];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await _socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new WebSocketException(
                    WebSocketError.ConnectionClosedPrematurely,
                    $"WebSocket closed by the service ({result.CloseStatus})");
            }

            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }
    }

    public void Dispose() => _socket.Dispose();
}
