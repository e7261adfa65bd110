using System.Text.Json.Serialization;

namespace TorraZo.App.Updater;

/// <summary>
/// Local updater outcome marker. Contains no account, device, service, or link material.
/// </summary>
internal sealed record UpdateBreadcrumb(
    [property: JsonPropertyName("target_version")] string TargetVersion,
    [property: JsonPropertyName("attempted_at_utc")] DateTimeOffset AttemptedAtUtc = default,
    [property: JsonPropertyName("status")] UpdateBreadcrumbStatus Status = UpdateBreadcrumbStatus.Pending);
