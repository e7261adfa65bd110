namespace TorraZo.Core.Network;

/// <summary>Outcome category from evaluating a health check; every kind is non-error.</summary>
public enum NicHealthNoticeKind
{
    /// <summary>The stable-id match found the interface; the configured MAC should be refreshed to its rotated value. Non-error.</summary>
    MacAutoUpdated,

    /// <summary>The stable-id match was absent; the agent fell back to a same-profile scan and chose a new adapter. Non-error.</summary>
    Failover,

    /// <summary>The configured adapter was known but currently absent or not Up; no replacement was persisted. Non-error.</summary>
    LinkDown,

    /// <summary>Neither path produced an eligible candidate; stored configuration was left unchanged. Non-error.</summary>
    DegradedNoCandidate,
}
