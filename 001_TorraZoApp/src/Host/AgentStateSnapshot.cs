using TorraZo.Core.Configuration;

namespace TorraZo.App.Host;

// Bundles connection credentials with agent config.
internal sealed record AgentStateSnapshot(
    string? SessionToken,
    string? DeviceToken,
    AgentConfig Config);
