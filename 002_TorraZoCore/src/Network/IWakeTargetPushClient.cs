namespace TorraZo.Core.Network;

/// <summary>Push authority surface the supervisor and renewal host depend on for pushing rotated wake-target fields.</summary>
public interface IWakeTargetPushClient
{
    /// <summary>
    /// Only Acked means delivery was committed; PendingRetry pushes should be kept for retry.
    /// </summary>
    Task<WakeTargetPushResult> PushAsync(WakeTargetPush push, CancellationToken cancellationToken = default);
}
