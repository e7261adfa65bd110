namespace TorraZo.Core.Network;

/// <summary>
/// Pure NIC-health poll result for a LAN-advertising daemon, produced by the
/// Core decision <c>NicHealthCoordinator</c> over the confirmed advertisement's
/// <see cref="NetworkAdapter.StableId"/>. Platform-neutral: the Windows host adapts the candidate into its own
/// identity snapshot and turns the verdict into a (re-)<c>PATCH /api/devices/{id}/network</c>.
///
/// <para>
/// <b>Liveness is <see cref="NetworkAdapter.IsUp"/> (Up = works, honestly)</b> — NOT ping/ARP (which "responded"
/// is NOT carrier proof), and NDIS enum NAME STRINGS are forbidden here (monitoring-down/unknown =
/// unusable/sentinel = LOAD-BEARING).
/// </para>
///
/// <para>
/// <b>Identity is a HINT, never proof.</b> The advertised StableId not resolving
/// (<see cref="StableIdNotFound"/>) is a log-skip — NOT proof the daemon rebooted; the daemon RE-REGISTERS with
/// the CURRENT identity fields. <see cref="Healthy"/> is GRACEFUL — no degraded voice / log-error (the
/// coordinator already logged Info).
/// </para>
///
/// <para>
/// <b>Wake truth.</b> A failover candidate is patched so the relay targets the new MAC, but
/// <see cref="CandidateIsWakeCapable"/> reports whether it actually arrived Up — a new NIC after a re-trained
/// reboot may be mid-driver-init (Down), in which case the candidate is NOT advertised and the daemon is wake-NA
/// (compute-only wake on) until the carrier arrives and a later poll surfaces it.
/// <see cref="PinSuppressedFailover"/> is explicit so it is REPORTED, not silently dropped. <see cref="Detail"/>
/// carries a salience-only note the host logs — never a liveness proof.
/// </para>
/// </summary>
/// <param name="Kind">The carrier-loss / failover classification.</param>
/// <param name="NewMac">The ORIGINAL-style MAC of the failover candidate (<c>null</c> unless <see cref="NicHealthVerdictKind.Failover"/> or <see cref="NicHealthVerdictKind.MacRotated"/>).</param>
/// <param name="StableId">The NEW candidate's carrier-stable id (<c>null</c> unless <see cref="NicHealthVerdictKind.Failover"/> or <see cref="NicHealthVerdictKind.MacRotated"/>) — re-advertise THIS id on the next registration.</param>
/// <param name="Candidate">The failover adapter (<c>null</c> unless <see cref="NicHealthVerdictKind.Failover"/> or <see cref="NicHealthVerdictKind.MacRotated"/>) — its broadcast/prefix drive the re-registration body (the Failover verdict may be a post-key pairing completion passing <c>null</c>; the host falls back to the LAST-advertised LAN fields).</param>
/// <param name="CandidateIsWakeCapable">Whether the candidate arrived Up (<see cref="Candidate"/>.<see cref="NetworkAdapter.IsUp"/>) and is wake-capable — <c>false</c> yields a wake-NA failover patch.</param>
/// <param name="PinSuppressedFailover">Pinned failover is suppressed — report it instead of "now bound to&lt;mac&gt;".</param>
/// <param name="Detail">Optional salience-only note for the host log — NEVER a liveness proof or failure detail.</param>
public sealed record NicHealthVerdict(
    NicHealthVerdictKind Kind,
    string? NewMac = null,
    string? StableId = null,
    NetworkAdapter? Candidate = null,
    bool CandidateIsWakeCapable = true,
    bool PinSuppressedFailover = false,
    string? Detail = null)
{
    /// <summary>Healthy tick — the advertisement stays valid; no REST patch.</summary>
    public static NicHealthVerdict Healthy(string? detail = null) => new(NicHealthVerdictKind.Healthy, Detail: detail);

    /// <summary>Advertised stable id not found — log-skip; the daemon re-registers with current identity (a hint, not proof).</summary>
    public static NicHealthVerdict StableIdNotFound(string? detail = null) => new(NicHealthVerdictKind.StableIdNotFound, Detail: detail);

    /// <summary>
    /// No viable failover candidate — patch the daemon's pass-2 wake-target demote + re-register (wake-NA), never
    /// clear <c>wol_enabled</c>; resume the mDNS re-emit.
    /// </summary>
    public static NicHealthVerdict NoCandidate(bool pinSuppressed = false, string? detail = null)
        => new(NicHealthVerdictKind.NoCandidate, PinSuppressedFailover: pinSuppressed, Detail: detail);
}
