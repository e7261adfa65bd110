/*
 * Declares immutable record events for the agent runtime: connection changes, relay wake and
 * shutdown commands, billing and subscription updates, state transitions, NIC health notices,
 * revoked authorization and a missing adapter.
 */
using TorraZo.Core.Network;

namespace TorraZo.Core.Runtime.Events;

public sealed record ConnectedEvent;
public sealed record DisconnectedEvent(string Reason);
public sealed record RelayWakeRequestedEvent(string CommandId, string TargetDeviceId, string TargetMac, string TargetBroadcastIp);
/// <summary>
/// CanUseRelay defaults to false, so any producer that omits it reports the relay as unavailable.
/// </summary>
public sealed record BillingSnapshotChangedEvent(bool DevicePaused, bool BillingNeedsAttention, string SubscriptionStatus, bool CanUseRelay = false);
public sealed record BillingPushReceivedEvent(BillingPushKind Kind, string State);
public sealed record ShutdownRequestedEvent(string CommandId, string Reason);
public sealed record SubscriptionExpiredEvent(string SubscriptionStatus);
public sealed record StateChangedEvent(AgentState From, AgentState To);
public sealed record NicHealthNoticeEvent(NicHealthNotice Notice);
/// <summary>
/// The service ended this device's session; AccountDeleted is true only for the account-deleted reason.
/// </summary>
public sealed record AuthRevokedEvent(RevokeReason Reason)
{
    public bool AccountDeleted => Reason == RevokeReason.AccountDeleted;
}
public sealed record AdapterMissingEvent;
