using System.Net;
using System.Net.Sockets;

namespace TorraZo.Core.Network;

/// <summary>
/// Default <see cref="IUdpBroadcastSink"/> over a fresh <see cref="UdpClient"/> with <c>EnableBroadcast</c> set.
/// Each <see cref="SendAsync"/> acquires and releases its own bound socket — the per-daemon emit cadence is low
/// and socket exhaustion is not a measured problem for the family. Platform-neutral (no SO_BINDTODEVICE).
/// </summary>
public sealed class UdpClientBroadcastSink : IUdpBroadcastSink
{
    /// <inheritdoc />
    public async Task SendAsync(byte[] payload, IPEndPoint endpoint, CancellationToken cancellationToken)
    {
        // EnableBroadcast must be set before sending to a broadcast address, or the socket refuses
        // the send.
        using var client = new UdpClient { EnableBroadcast = true };
        // On cancellation, WaitAsync stops waiting but the datagram may already be sent. The using
        // statement disposes the client either way.
        await client.SendAsync(payload, payload.Length, endpoint).WaitAsync(cancellationToken).ConfigureAwait(false);
    }
}
