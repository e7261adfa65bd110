using TorraZo.Core.Logging;

namespace TorraZo.Core.Network;

/// <summary>
/// <see cref="IWolEmitter"/> that emits nothing — logs the would-be wake and returns. Used by harnesses/tests that
/// exercise the grant-start/re-listen mechanics without binding real broadcast ports.
/// </summary>
public sealed class NoOpWolEmitter : IWolEmitter
{
    private readonly ILogger _logger;

    /// <param name="logger">Operational logger for the no-op wake line.</param>
    public NoOpWolEmitter(ILogger logger) => _logger = logger;

    /// <inheritdoc />
    public Task EmitMagicPacketAsync(string targetMac, string targetBroadcastIp, CancellationToken cancellationToken = default)
    {
        // Completes synchronously without parsing either argument, so a malformed MAC or broadcast
        // address is logged as given and never throws.
        _logger.Log(LogLevel.Info, "relay_wake_emit_noop", new { target_mac = targetMac, target_broadcast_ip = targetBroadcastIp });
        return Task.CompletedTask;
    }
}
