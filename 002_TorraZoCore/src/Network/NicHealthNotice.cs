namespace TorraZo.Core.Network;

/// <summary>
/// Outcome of one NIC-health polling tick for a <b>LAN-advertising</b> daemon.
/// This is the pure decision the impure host
/// executes: the coordinator computed a <see cref="NicHealthVerdict"/> over
/// <see cref="NetworkAdapter.StableId"/>; here it is mapped back to the process-local
/// <see cref="NetworkAdapter.Id"/> (via <see cref="AdapterId.ParseStableId"/>) and classified.
///
/// <para>
/// <b>Discarding the advertisement (mechanism = REST re-registration).</b> A relay worker
/// reads the daemon's broadcast IP / prefix from ONLY the <c>PATCH /api/devices/{id}/network</c> body — it does
/// not observe the mDNS TXT re-emit, and resuming that re-emit is the impure host's concern (optionally via
/// <c>MdnsAnnouncementService.RepublishAsync</c>), NOT re-pushed network knowledge. So when the advertised NIC is
/// gone and failover picks a new candidate, the package's ONLY truthful REST action is a non-carrier
/// re-registration patched on <b>every tick until the carrier returns</b> (i.e. while <see cref="Kind"/> is
/// <see cref="NicHealthNoticeKind.Failover"/> or <see cref="NicHealthNoticeKind.DegradedNoCandidate"/>) — each advertising
/// address discarded through its injected <c>IRelayRestClient</c> — matching the sibling hint/token poller shape.
/// Wake TARGETING, by contrast, goes to EVERY Elected daemon lease-independently per
/// <see cref="RelayWakeSender"/>; a SLEEPING daemon's adapter is Down so the shared carrier rule excludes it from
/// advertising / candidacy, and keeping wake targeting on every truthful daemon makes it WAKEABLE EVEN WHEN
/// ALREADY ASLEEP — the reconnect after restart that this monitors.
/// </para>
///
/// <para>
/// <b>Honesty discipline.</b> The liveness signal is <see cref="NetworkAdapter.IsUp"/> (Up = worked) and
/// the identity is a hint — never ping/ARP ("responded" is NOT carrier proof). "Pin-suppressed" is reported
/// INSTEAD of "now bound to&lt;mac&gt;" when failover is pin-suppressed (<see cref="NicHealthNoticeKind.LinkDown"/>).
/// Platform-neutral; <see cref="Kind"/> / <see cref="AdapterName"/> / <see cref="AdapterKind"/> feed the
/// host-layer <c>DaemonEvent.RelayNicHealth</c>.
/// </para>
/// </summary>
public sealed record NicHealthNotice(
    NicHealthNoticeKind Kind,
    string? AdapterName = null,
    AdapterKind? AdapterKind = null,
    bool CandidateIsWakeCapable = true);
