using System.Net;

namespace TorraZo.Core.Network;

/// <summary>Sink for UDP datagrams emitted by the WOL emitter.</summary>
public interface IUdpBroadcastSink
{
    /// <summary>
    /// Receives the full datagram and its destination; cancellation should abort the send.
    /// </summary>
    Task SendAsync(byte[] payload, IPEndPoint endpoint, CancellationToken cancellationToken);
}
