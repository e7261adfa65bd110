namespace TorraZo.Core.Network;

/// <summary>
/// A compute-only WoL wake target the daemon holds for the relay and pushes over its already-open relay connection.
/// The daemon already publishes <c>MacAddress</c> to the relay via REST as a truthful
/// compute-only sleep-wake attribute on <c>PATCH /network</c>; this is the COMPLEMENTARY low-latency carrier — the
/// same value pushed FROM the daemon only — emitted AFTER the command gate admits (after the REST re-registration
/// patch commits inside the gated callback) and on every change while the identity gate is open. It is NOT identity,
/// NOT command authority, NOT a host wake command — the daemon still sends no host command.
/// </summary>
/// <param name="DeviceId">The daemon's own device id (the relay MUST bind it to the session-authenticated id AND the daemon's relay LEASE).</param>
/// <param name="MacAddress">The wake target MAC.</param>
/// <param name="AdapterStableId">The chosen wake adapter's carrier-stable id (restart/lease recovery binds here, never the dangerous process-local index).</param>
/// <param name="Reason">Why this target push is being emitted.</param>
/// <param name="ExpectedStateVersion">The daemon's fresh authoritative wake-target committed-version seed (its local bootstrapped server version, NEVER reset), carried to the relay in the frame so the relay can seed its expected-version adoption from it. <c>null</c> only when no server-versioned state exists yet (the gated commit path always supplies one).</param>
public sealed record WakeTargetPush(
    string DeviceId,
    string MacAddress,
    string AdapterStableId,
    WakeTargetReason Reason,
    int? ExpectedStateVersion = null);
