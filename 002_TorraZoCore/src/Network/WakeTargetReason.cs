namespace TorraZo.Core.Network;

/// <summary>Branch-mutually-exclusive reason the supervisor pushes a rotated wake target; never a general health enum.</summary>
public enum WakeTargetReason
{
    /// <summary>Path 2 found the stable id and its MAC drifted.</summary>
    MacRotation,

    /// <summary>Path 2's stable-id match was absent and Path 3 chose a new same-profile eligible adapter.</summary>
    Failover,
}
