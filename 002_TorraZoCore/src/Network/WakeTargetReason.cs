namespace TorraZo.Core.Network;

/// <summary>Branch-mutually-exclusive reason the supervisor pushes a rotated wake target; never a general health enum.</summary>
public enum WakeTargetReason
{
    /// <summary>The stable-id match found the adapter and its MAC drifted.</summary>
    MacRotation,

    /// <summary>The stable-id match was absent and a same-profile scan chose a new eligible adapter.</summary>
    Failover,
}
