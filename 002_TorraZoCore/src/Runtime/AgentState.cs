namespace TorraZo.Core.Runtime;

/// <summary>
/// Agent state per backend_api_contract.md §5.2 and implementation_plan.md §4.1.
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
