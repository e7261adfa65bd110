namespace TorraZo.Core.Network;

/// <summary>Result of one push delivery to the authority surface.</summary>
public enum WakeTargetPushStatus
{
    /// <summary>
    /// Acked is the default (0) value, so an uninitialized status reads as acknowledged.
    /// </summary>
    Acked,

    /// <summary>The push did not establish delivery (authority transport errored or timed out); the caller should retain the push and may retry.</summary>
    PendingRetry,

    /// <summary>The authority surface received and processed the push but did not commit it as an authoritative state change.</summary>
    Rejected,
}
