/*
 * Immutable record of one backend event's kind, outcome, status and endpoint.
 */
namespace TorraZo.Core.Diagnostics;

public sealed record BackendOutcome(
    DateTimeOffset Timestamp,
    BackendOutcomeKind Kind,
    bool Success,
    int? StatusCode,
    string? Detail,
    string? Endpoint = null);
