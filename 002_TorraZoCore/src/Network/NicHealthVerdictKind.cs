namespace TorraZo.Core.Network;

/// <summary>True health verdict kinds emitted by the NIC health monitor.</summary>
public enum NicHealthVerdictKind
{
    /// <summary>Active MAC matches the configured value and the configured adapter is up and wake-eligible.</summary>
    Healthy,

    /// <summary>Configured stable id still resolves, but its active MAC drifted from the configured MAC.</summary>
    MacRotated,

    /// <summary>The configured stable id no longer resolves but a same-profile eligible fallback was found.</summary>
    Failover,

    /// <summary>The configured adapter is gone (or IP-less vEthernet) and no same-profile fallback is eligible.</summary>
    NoCandidate,

    /// <summary>The configured stable id is empty.</summary>
    StableIdNotFound,
}
