namespace TorraZo.Core.Runtime;

/// <summary>
/// Connection state of the agent runtime.
/// </summary>
public enum AgentState
{
    /// <summary>
    /// NotConfigured is the default (0) value for an uninitialized state.
    /// </summary>
    NotConfigured,
    Configured,
    Connecting,
    Connected,
    Reconnecting,
    Revoked,

    /// <summary>The selected wake adapter is missing from the machine.</summary>
    AdapterMissing,

    /// <summary>The session ended without a revoke (subscription required, or stopped); no reconnect runs.</summary>
    Offline,
}
