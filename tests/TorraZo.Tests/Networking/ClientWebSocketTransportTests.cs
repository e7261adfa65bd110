/*
 * Runs ClientWebSocketTransport against a hand-written server on a loopback TcpListener. The
 * server reads the HTTP upgrade request byte by byte, then either rejects it or completes the
 * handshake and wraps the stream in a server-side WebSocket. The tests check that a rejected
 * upgrade surfaces as HttpRequestException with its status, that headers reach the server and that
 * a fragmented message arrives whole. They also check that a sent message arrives and that a
 * server close makes receive throw. Each await is bounded to ten seconds.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using TorraZo.Core.Networking;

namespace TorraZo.Tests.Networking;

public sealed class ClientWebSocketTransportTests
{
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task A_rejected_upgrade_throws_HttpRequestException_with_the_status()
    {
        using var listener = Listen(out var uri);
        // The server answers 401 and closes; the transport must surface that status on the
        // exception.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await ReadRequestAsync(stream);
            await stream.WriteAsync("HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        });

        using var transport = new ClientWebSocketTransport();
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() =>
            transport.ConnectAsync(uri, new Dictionary<string, string>(), CancellationToken.None).WaitAsync(Bound));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        await server.WaitAsync(Bound);
    }

    [Fact]
    public async Task Headers_reach_the_server_messages_round_trip_and_a_close_ends_receive()
    {
        using var listener = Listen(out var uri);
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = await ReadRequestAsync(stream);
            // [18..] skips "Sec-WebSocket-Key:", which is 18 characters long, to leave the key
            // value.
            var key = request.Split("\r\n").First(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
            // The accept value is the base64 SHA-1 of the client key joined to the fixed handshake
            // GUID. A wrong value would make the client reject the upgrade.
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            // isServer true makes this side send unmasked frames and expect masked ones, as a
            // WebSocket server must.
            using var socket = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, Timeout.InfiniteTimeSpan);
            // One message in two frames.
            await socket.SendAsync("""{"type":"""u8.ToArray(), WebSocketMessageType.Text, false, CancellationToken.None);
            await socket.SendAsync("\"revoke\"}"u8.ToArray(), WebSocketMessageType.Text, true, CancellationToken.None);
            var buffer = new byte[256];
            // Reads the client's message before closing, so the returned text is exactly what
            // SendAsync wrote.
            var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
            // CloseOutputAsync sends a close frame without waiting for a reply. The transport's
            // next receive must then throw.
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            return (request, Encoding.UTF8.GetString(buffer, 0, received.Count));
        });

        using var transport = new ClientWebSocketTransport();
        await transport.ConnectAsync(uri, new Dictionary<string, string> { ["X-Device-Token"] = "tok-1" }, CancellationToken.None).WaitAsync(Bound);
        // The two fragments must come back as one whole message.
        Assert.Equal("""{"type":"revoke"}""", await transport.ReceiveAsync(CancellationToken.None).WaitAsync(Bound));
        await transport.SendAsync("""{"type":"ack"}""", CancellationToken.None).WaitAsync(Bound);
        // A close ends receiving with WebSocketException rather than an empty string.
        await Assert.ThrowsAsync<WebSocketException>(() => transport.ReceiveAsync(CancellationToken.None).WaitAsync(Bound));

        var (seenRequest, seenMessage) = await server.WaitAsync(Bound);
        // Compared ignoring case, since the header name's casing on the wire is not fixed.
        Assert.Contains("X-Device-Token: tok-1", seenRequest, StringComparison.OrdinalIgnoreCase);
        Assert.Equal("""{"type":"ack"}""", seenMessage);
    }

    /// <summary>The runtime's connect test covers an http backend; the service's own is https.</summary>
    [Fact]
    public void An_https_backend_gives_a_wss_socket_url() =>
        Assert.Equal("wss://api.example/base/agent/ws", WebSocketUrlBuilder.Build("https://api.example/base/").ToString());

    private static TcpListener Listen(out Uri uri)
    {
        // Port 0 lets the OS pick a free port, which the URI then reads back from the bound
        // endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        uri = new Uri($"ws://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/agent/ws");
        return listener;
    }

    private static async Task<string> ReadRequestAsync(NetworkStream stream)
    {
        var request = new StringBuilder();
        var buffer = new byte[1];
        // Reads one byte at a time so it stops exactly at the blank line ending the headers and
        // leaves later WebSocket frames in the stream. It also stops at end of stream, and the
        // char cast assumes ASCII headers.
        while (!request.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await stream.ReadAsync(buffer) == 1)
        {
            request.Append((char)buffer[0]);
        }

        return request.ToString();
    }
}
