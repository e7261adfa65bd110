using TorraZo.Core.Configuration;

namespace TorraZo.Core.Network;

/// <summary>Single write path for the agent's persisted wake-target configuration; nothing else mutates configured MAC/adapter/policy after activation.</summary>
public interface IWakeTargetConfigGateway
{
    /// <summary>
    /// Read config through Current, since this gateway is the only writer of wake-target fields.
    /// </summary>
    AgentConfig Current { get; }

    Task PersistWakeTargetAsync(string macAddress, string? adapterStableId, int? stateVersion, CancellationToken cancellationToken = default);
}
