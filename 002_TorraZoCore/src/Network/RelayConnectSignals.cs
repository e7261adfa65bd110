using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorraZo.Core.Network;

/// <summary>
/// Signals a daemon attaches to its relay WebSocket upgrade. Both the
/// first-connect / reconnect path and the restart lease-rebind path share this so a restart keeps the same
/// truthful daemon-kind signal.
///
/// <para>
/// <b><see cref="Elected"/></b> = the wake-relay election BOOLEAN (the Windows seam evaluated it via
/// <c>WakeRelayElection.Evaluate(...).Elected</c>). A NON-elected daemon registers NORMALLY as a device but
/// advertises NO <c>X-Relay-Capable</c> — a clean truthful negative the relay treats as just a device (NO
/// coverage warning, NO cross-LAN flag). An ELECTED daemon advertises <c>X-Relay-Capable: true</c> and is the
/// relay's recovery-target candidate.
/// </para>
///
/// <para>
/// <b>Election is internal to AgentDaemon, AFTER the gate/lease.</b>
/// The CALLER evaluates it only AFTER a successful hello + <c>consent_required</c> gate + mandatory
/// device-registration event + lease INTO a connected daemon — it is NOT settled by mDNS JSON (so it works
/// for non-mDNS transports) and NOT evaluated for a refused / pairing-pending connect. One
/// deterministic election over the COMBINED set of user-opted-in daemons (<c>VoiceWake.Enabled</c>, a
/// daemon-local field NEVER sent in any advertised/REST-registered identity; <c>WolEnabled</c> eligibility,
/// "one; never a dimension" — the predicate is unchanged) across every transport
/// (<c>WakeRelayElection.Evaluate(candidates)</c>). A <b>capture probe down does NOT disqualify</b> the daemon:
/// it has a working voice path (the command still reaches the relay over this persistent client WebSocket), only
/// the relay can wake itself — an emit failure is reported honestly via the shipped wake_attempts stream, NEVER an
/// election gate; this rule is independent of the daemon's own connectivity, which is never observed at all — only
/// the relay judges reachability). Daemon-presumed and lease-subordinate:
/// a second AgentDaemon that loses the lease must NOT advertise relay-capable — its LeaseUnavailable
/// demotion deregisters its identity and falls back to published hints (so it IS demoted wake-wise). Only the
/// sole process holding the lease advertises.
/// </para>
/// </summary>
/// <param name="Elected">The wake-relay election boolean for this daemon.</param>
/// <param name="AgentVersion">
/// The running daemon's product version (<c>VERSIONINFO</c> <c>ProductVersion</c>), or
/// <c>null</c> when the host could not read it. The agent reports this ON CONNECT — it does not gate the
/// relay connect or the agent's register/upgrade ladder — so the relay's per-callsite DLL install versions
/// the pushed code.
/// </param>
/// <param name="LanBroadcastIp">
/// The daemon's chosen LOCAL WAKE-TRIGGER broadcast address — the lowest-MAC UP + default-gateway +
/// MATCHING private /24 — packaged as the <c>X-Lan-Broadcast-Ip</c> connect-identity
/// header so the relay targets the daemon's already-chosen trigger point, never its own advertised preference.
/// <c>null</c> when no eligible trigger point resolved (header omitted).
/// </param>
/// <param name="LanPrefixLength">
/// The IPv4 prefix length paired with <paramref name="LanBroadcastIp"/>, packaged as the
/// <c>X-Lan-Prefix-Length</c> header. Companion to <paramref name="LanBroadcastIp"/> — both present or both omitted.
/// </param>
public sealed record RelayConnectSignals(bool Elected, string? AgentVersion, string? LanBroadcastIp, int? LanPrefixLength);

/// <summary>
/// The wire <i>contract</i> for the relay-connect long-poll signal headers —
/// the AgentDaemon-internal convention by which a daemon's NEW WebSocket
/// upgrade advertises its kind and applies the wake-relay election. This is a SECOND producer boundary beside
/// the mDNS <c>balance_token</c> TXT key in <see cref="IbrDiscoveryAdvertisement"/>: the daemon builds these
/// headers here and attaches them to the relay connect via <see cref="Control.RelayConnection"/>.
///
/// <para>
/// <b><c>X-Daemon-Kind</c> / <c>X-Agent-Version</c> / <c>X-Lan-Broadcast-Ip</c> / <c>X-Lan-Prefix-Length</c> ride
/// on EVERY relay connect</b> (first / reconnect / restart — the caller supplies them to
/// <see cref="Control.RelayConnection.RegisterConnectHeaders"/> once at start): these are plain connect IDENTITY.
/// <b><c>X-Agent-Version</c></b> is the SAME ProductVersion the mDNS
/// advertisement carries, attached to provisional/revoked/refused TERMINAL connects so the relay's
/// agent_version_available notice fires for those callsites too.
/// <b><c>X-Lan-Broadcast-Ip</c> / <c>X-Lan-Prefix-Length</c></b> are the daemon's preferred AND actual WAKE-TRIGGER
/// (lowest-MAC UP default-gateway private /24 — the primary control-carrying LAN segment), ALWAYS populated when a trigger point resolves
/// (independent of the relay <c>wol_enabled</c> silent-mute), attached to every relay connect
/// including the provisional/revoked/refused terminals (the relay renders the fact, and always honors it
/// for wake targeting). The relay computes “same LAN?” ONLY from an SSID+NIC-type corroborated classification,
/// consistent across daemons, and reads it for the cross-LAN warning.</para>
///
/// <para>
/// <b><c>X-Relay-Capable: true</c> is sent ONLY on the ELECTED connect</b> (the wake-relay election result) — attached to the ELECTED daemon's FIRST connect / RECONNECT / restart,
/// AND to a live tray connect. A daemon with <c>VoiceWake.Enabled = true</c> is elected whenever it is
/// <c>WolEnabled</c> + Ready and is the deterministic
/// winner across the combined enabled set; a <c>WolEnabled</c>-opted-in NON-elected daemon REGISTERS NORMALLY as a device but
/// sends NO <c>X-Relay-Capable</c> — a clean negative confirmation the relay renders as “hears but doesn't wake”
/// with NO coverage warning (a genuine uncovered/misconfigured LAN shows nothing). The election is
/// DAEMON-PRESUMED and LEASE-SUBORDINATE: a second AgentDaemon losing the lease must NOT
/// advertise relay-capable — its LeaseUnavailable demotion deregisters its identity (so it IS demoted
/// wake-wise) and it cannot keep a long-poll breaking it. Only the SOLE process holding the single-process
/// lease advertises relay-capable.
/// </para>
///
/// <para>
/// <b>Headers are advisory, not authoritative.</b> The relay VALIDATES them against device state and raises a
/// pair/drift question on conflict (desktop-only pattern, refusal converts like daemon revocation) — a malicious
/// desktop advertising relay-capable gets a question, not relay credentials. An elected daemon that completes no
/// relay connect is NEVER forced-primary. The hub side (long-poll receive loop, wake dispatch FROM a
/// desktop, DISCONNECTED state, watchdog + stale-reuse rule) is relay-specific and NOT
/// built here; only this producer contract is implemented.
/// </para>
/// </summary>
public static class RelayConnectHeaders
{
    /// <summary>Product version header (note: <c>X-Agent-Version</c>, not the older <c>AgentVersion</c>).</summary>
    public const string AgentVersionHeader = "X-Agent-Version";

    /// <summary>Relay-capability header (<c>"true"</c> ONLY on the ELECTED connect / reconnect / restart).</summary>
    public const string RelayCapableHeader = "X-Relay-Capable";

    /// <summary>Daemon-kind header — always sent; the relay uses it to distinguish a full tray daemon.</summary>
    public const string DaemonKindHeader = "X-Daemon-Kind";

    /// <summary>Preferred-LAN broadcast address header (all relay connects).</summary>
    public const string LanBroadcastHeader = "X-Lan-Broadcast-Ip";

    /// <summary>Preferred-LAN prefix length header (paired with <see cref="LanBroadcastHeader"/>).</summary>
    public const string LanPrefixHeader = "X-Lan-Prefix-Length";

    /// <summary>The <c>DaemonKind</c> constant a full tray <c>AgentDaemon</c> sends (not an installer / second AgentDaemon).</summary>
    public const string FullTrayKind = "full_tray";

    /// <summary>
    /// Build the connect-identity headers (<c>X-Daemon-Kind</c>, <c>X-Agent-Version</c>, and the <c>X-Lan-*</c>
    /// preferred-LAN pair when set), plus <c>X-Relay-Capable: true</c> when
    /// <see cref="RelayConnectSignals.Elected"/> is set.
    /// Keys are ordinal-unique by construction, so the
    /// <c>RelayConnection.SendSignalPostAsync</c> duplicate-key fail-fast can never trip on this build path.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Build(RelayConnectSignals signals)
    {
        // Header names compare ordinally, so case matters. X-Daemon-Kind is always set, so the
        // result is never empty and always carries "full_tray".
        var headers = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [DaemonKindHeader] = FullTrayKind,
        };
        // Both halves of the LAN pair must be present; if either is null, or the address is empty,
        // neither header is sent. That keeps the pair both-present-or-both-omitted even when the
        // caller supplies only one. Neither value is parsed or range-checked here: the address
        // string and any int prefix are passed through as given.
        if (!string.IsNullOrEmpty(signals.LanBroadcastIp) && signals.LanPrefixLength is { } prefix)
        {
            headers[LanBroadcastHeader] = signals.LanBroadcastIp;
            // The invariant culture keeps the header text independent of the machine's regional
            // settings, so a prefix of 24 is always sent as "24".
            headers[LanPrefixHeader] = prefix.ToString(CultureInfo.InvariantCulture);
        }

        // A null or empty version omits the header rather than sending an empty value, so the
        // relay sees "version unknown" as absence.
        if (!string.IsNullOrEmpty(signals.AgentVersion))
        {
            headers[AgentVersionHeader] = signals.AgentVersion;
        }

        // A non-elected daemon sends no X-Relay-Capable header at all, never "false". The missing
        // header is the negative signal the relay reads.
        if (signals.Elected)
        {
            // This is the lowercase literal, not bool.ToString(), which would give "True".
            headers[RelayCapableHeader] = "true";
        }

        // Each key is written at most once, because every assignment uses a distinct constant. The
        // indexer would overwrite rather than throw even if two did collide.
        return headers;
    }
}
