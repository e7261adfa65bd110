namespace TorraZo.Core.Network;

/// <summary>Outcome of one <see cref="IWakeTargetPushClient.PushAsync"/> call.</summary>
public sealed record WakeTargetPushResult(WakeTargetPushStatus Status, int? StateVersion = null, string? Detail = null);
