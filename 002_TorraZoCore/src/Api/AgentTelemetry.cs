/*
 * Immutable telemetry snapshot whose two NIC wake-query counters default to zero.
 */
namespace TorraZo.Core.Api;

public sealed record AgentTelemetry(
    string AgentVersion,
    string LastError,
    int NicWakeQueryFailedCount = 0,
    int NicWakeQueryFallbackUsedCount = 0);
