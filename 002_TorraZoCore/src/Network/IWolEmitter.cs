namespace TorraZo.Core.Network;

/// <summary>Emits Wake-on-LAN magic packets to the configured target.</summary>
public interface IWolEmitter
{
    /// <summary>Emit a magic packet targeting <paramref name="targetMac"/> at <paramref name="targetBroadcastIp"/>.</summary>
    Task EmitMagicPacketAsync(string targetMac, string targetBroadcastIp, CancellationToken cancellationToken = default);
}
