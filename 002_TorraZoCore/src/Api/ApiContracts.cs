/*
 * Defines the JSON-mapped records for billing, desired adapter state and wake targets, plus a
 * family of ApiException subclasses that each fix a message and an HTTP status code. The records
 * map snake_case JSON names to their properties through JsonPropertyName attributes, and optional
 * fields default to null when absent. Several exception types share a status code (401, 403, 409,
 * 410 and 429 each appear more than once), so callers must tell them apart by type rather than by
 * StatusCode.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace TorraZo.Core.Api;

/// <summary>API DTOs.</summary>
public sealed record BillingStatus(
    [property: System.Text.Json.Serialization.JsonPropertyName("subscription_status")] string SubscriptionStatus,
    [property: System.Text.Json.Serialization.JsonPropertyName("plan")] string Plan,
    [property: System.Text.Json.Serialization.JsonPropertyName("current_period_end")] DateTimeOffset? CurrentPeriodEnd,
    [property: System.Text.Json.Serialization.JsonPropertyName("device")] DevicePause? Device = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("fallback_poll_seconds")] int? FallbackPollSeconds = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("can_use_relay")] bool? CanUseRelay = null);

/// <summary>
/// Carried in BillingStatus.Device; Reason is nullable, so a pause can come with no explanation.
/// </summary>
public sealed record DevicePause(
    [property: System.Text.Json.Serialization.JsonPropertyName("paused")] bool Paused,
    [property: System.Text.Json.Serialization.JsonPropertyName("reason")] string? Reason);

/// <summary>
/// StateVersion here and DesiredAdapter.Version are separate integers, and nothing in these records
/// ties them together.
/// </summary>
public sealed record DesiredStateResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("device_id")] string DeviceId,
    [property: System.Text.Json.Serialization.JsonPropertyName("state_version")] int StateVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("desired_adapter")] DesiredAdapter DesiredAdapter,
    [property: System.Text.Json.Serialization.JsonPropertyName("device_name")] string? DeviceName = null);

/// <summary>
/// UpdatedAt is non-nullable, so the JSON must supply a date that DateTimeOffset can parse.
/// </summary>
public sealed record DesiredAdapter(
    [property: System.Text.Json.Serialization.JsonPropertyName("mac_address")] string MacAddress,
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] int Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt);

/// <summary>
/// Carries the same StateVersion field name as DesiredStateResponse, so the two responses can be
/// compared by version.
/// </summary>
public sealed record WakeTargetResponse(
    [property: System.Text.Json.Serialization.JsonPropertyName("device_id")] string DeviceId,
    [property: System.Text.Json.Serialization.JsonPropertyName("mac_address")] string MacAddress,
    [property: System.Text.Json.Serialization.JsonPropertyName("state_version")] int StateVersion);

/// <summary>
/// Base type for every API error declared here, so one catch of ApiException covers all of them.
/// </summary>
public class ApiException : Exception
{
    /// <summary>
    /// Null when the error was raised without a status code, because the constructor defaults the
    /// code to null.
    /// </summary>
    public int? StatusCode { get; }
    public ApiException(string message, int? statusCode = null) : base(message) => StatusCode = statusCode;
}

public sealed class InvalidActivationCodeException : ApiException
{
    public InvalidActivationCodeException() : base("Invalid activation code", 401) { }
}

public sealed class ExpiredActivationCodeException : ApiException
{
    public ExpiredActivationCodeException() : base("Activation code expired", 410) { }
}

public sealed class UnauthorizedException : ApiException
{
    public UnauthorizedException() : base("Session is invalid or expired", 401) { }
}

public sealed class RateLimitException : ApiException
{
    public RateLimitException() : base("Rate limit exceeded", 429) { }
}

public sealed class DeviceLimitReachedException : ApiException
{
    /// <summary>
    /// The limit of five appears only in the message text; no property exposes it.
    /// </summary>
    public DeviceLimitReachedException() : base("Device limit reached (5 devices)", 403) { }
}

public sealed class FreeTierDeviceLimitReachedException : ApiException
{
    public FreeTierDeviceLimitReachedException() : base("Free tier allows one device — upgrade to add more", 403) { }
}

public sealed class SubscriptionRequiredException : ApiException
{
    public SubscriptionRequiredException() : base("Subscription required", 402) { }
}

/// <summary>HTTP 409 when both relay slots are taken.</summary>
public sealed class RelayCapReachedException : ApiException
{
    /// <summary>
    /// Used and Limit both always return 2 and do not read any value from the response.
    /// </summary>
    public int Used => 2;
    public int Limit => 2;

    public RelayCapReachedException() : base("Both relay slots are already in use", 409) { }
}

public sealed class AuthorizationPendingException : ApiException
{
    /// <summary>
    /// 202 is a success status in HTTP, so this exception carries a non-error code to mark that
    /// authorization is still pending.
    /// </summary>
    public AuthorizationPendingException() : base("Authorization pending", 202) { }
}

public sealed class SlowDownException : ApiException
{
    /// <summary>
    /// Shares 429 with RateLimitException but has its own message about polling speed.
    /// </summary>
    public SlowDownException() : base("Polling too fast — slow down", 429) { }
}

public sealed class DeviceCodeExpiredException : ApiException
{
    public DeviceCodeExpiredException() : base("This pairing request expired — restart pairing", 410) { }
}

public sealed class StaleAgentDesiredStateException : ApiException
{
    /// <summary>
    /// Shares 409 with RelayCapReachedException, so only the exception type identifies a
    /// desired-state version conflict.
    /// </summary>
    public StaleAgentDesiredStateException() : base("Agent desired state is ahead of backend", 409) { }
}

/// <summary>Diagnostics metadata uploaded by the agent.</summary>
public sealed record DiagnosticsUploadMetadata(
    string? AgentVersion,
    string? OsDescription,
    string? NicVendor,
    string? LastError);
