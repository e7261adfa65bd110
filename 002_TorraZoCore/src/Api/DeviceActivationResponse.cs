/*
 * Holds the two JSON replies of a device activation flow: a start reply with the codes,
 * verification link and timing, and a poll reply carrying the device credentials.
 */
using System.Text.Json.Serialization;

namespace TorraZo.Core.Api;

public sealed record DeviceActivationStartResponse(
    [property: JsonPropertyName("device_code")] string DeviceCode,
    [property: JsonPropertyName("user_code")] string UserCode,
    [property: JsonPropertyName("verification_uri")] string VerificationUri,
    [property: JsonPropertyName("interval")] int Interval,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);

/// <summary>
/// SessionToken is the only nullable field here, so a poll reply may have no session.
/// </summary>
public sealed record DeviceActivationPollResponse(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("session_token")] string? SessionToken);
