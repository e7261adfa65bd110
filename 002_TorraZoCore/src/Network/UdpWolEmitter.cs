using System.Net;
using System.Net.Sockets;
using TorraZo.Core.Logging;

namespace TorraZo.Core.Network;

/// <summary>
/// <see cref="IWolEmitter"/> over UDP broadcast (port 9). Composes the platform-neutral <see cref="MagicPacket"/>
/// builder with an injected <see cref="IUdpBroadcastSink"/>. Per attempt it sends to the daemon's
/// directed-broadcast destination AND falls back to <c>255.255.255.255</c> if the directed address differs —
/// folds the limited-broadcast silent-drop byproduct that hex-string byte tests
/// cannot reveal, since behavior masking is only visible at the live emit call.
/// </summary>
public sealed class UdpWolEmitter : IWolEmitter
{
    /// <summary>Well-known WoL UDP port.</summary>
    private const int WolPort = 9;

    private const string LimitedBroadcast = "255.255.255.255";

    private readonly IUdpBroadcastSink _sink;
    private readonly ILogger _logger;

    /// <summary>Initializes the emitter with an injected UDP sink.</summary>
    public UdpWolEmitter(IUdpBroadcastSink sink, ILogger logger)
    {
        _sink = sink;
        _logger = logger;
    }

    /// <summary>Convenience constructor using the default <see cref="UdpClientBroadcastSink"/>.</summary>
    public UdpWolEmitter(ILogger logger)
        : this(new UdpClientBroadcastSink(), logger) { }

    /// <inheritdoc />
    public async Task EmitMagicPacketAsync(string targetMac, string targetBroadcastIp, CancellationToken cancellationToken = default)
    {
        byte[] packet;
        try
        {
            packet = MagicPacket.Build(targetMac);
        }
        catch (Exception ex)
        {
            // A MAC is validated at device-registration accept, so this is normally unreachable; the skip-log
            // fallback here never triggers in normal operation.
            _logger.Log(LogLevel.Warn, "relay_wake_emit_bad_mac", new { target_mac = targetMac, error = ex.Message });
            // This returns normally rather than throwing WolEmitFailedException, so the caller
            // sees completion and only the log records that nothing was sent.
            return;
        }

        // Any parseable address is accepted. An unparseable string is logged and skipped without
        // sending and without throwing.
        if (!IPAddress.TryParse(targetBroadcastIp, out var directed))
        {
            _logger.Log(LogLevel.Warn, "relay_wake_emit_bad_broadcast", new { target_broadcast_ip = targetBroadcastIp });
            return;
        }

        // Two destinations: the daemon's directed broadcast AND the limited broadcast. Per-destination failures are
        // counted; a total failure is thrown rather than returning silently.
        // The counters are threaded through TrySendAsync by value and reassigned from its returned
        // tuple, so no instance state is shared between concurrent emits.
        int attempted = 0, succeeded = 0;
        Exception? lastFault = null;

        (attempted, succeeded, lastFault) = await TrySendAsync(packet, new IPEndPoint(directed, WolPort), targetMac, attempted, succeeded, lastFault, cancellationToken).ConfigureAwait(false);

        // Limited-broadcast fallback is posture-preserving when the daemon's chosen broadcast IS already the
        // limited broadcast: never duplicate the send in that case. If the distinct fallback DID run
        // and BOTH attempts failed, surface the failure rather than returning as if a follow-up could carry it.
        if (!directed.Equals(IPAddress.Broadcast))
        {
            (attempted, succeeded, lastFault) = await TrySendAsync(packet, new IPEndPoint(IPAddress.Broadcast, WolPort), targetMac, attempted, succeeded, lastFault, cancellationToken).ConfigureAwait(false);
        }

        if (attempted > 0 && succeeded == 0)
        {
            // When both sends fail, only the later exception becomes the inner exception; the
            // first one survives only in its log line.
            throw new WolEmitFailedException($"all {attempted} WoL broadcast destination(s) failed for {targetMac}", lastFault);
        }
    }

    private async Task<(int Attempted, int Succeeded, Exception? LastFault)> TrySendAsync(
        byte[] packet, IPEndPoint endpoint, string targetMac, int attempted, int succeeded, Exception? lastFault, CancellationToken cancellationToken)
    {
        // The count goes up before the send, so a thrown send still counts as attempted. A
        // cancellation discards the tuple entirely, because the exception escapes.
        attempted++;
        try
        {
            await _sink.SendAsync(packet, endpoint, cancellationToken).ConfigureAwait(false);
            succeeded++;
            _logger.Log(LogLevel.Info, "relay_wake_emitted", new { target_mac = targetMac, destination = endpoint.Address.ToString(), port = endpoint.Port, bytes = packet.Length });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not a send failure — propagate so the caller does not log a wake failure.
            throw;
        }
        catch (Exception ex)
        {
            // Each failure overwrites the previous one, so only the most recent fault is kept.
            lastFault = ex;
            _logger.Log(LogLevel.Warn, "relay_wake_emit_send_failed", new { destination = endpoint.Address.ToString(), port = endpoint.Port, error = ex.Message });
        }

        return (attempted, succeeded, lastFault);
    }
}
