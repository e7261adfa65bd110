/*
 * Reads a registered device's details, including its token, from JSON with snake_case keys.
 */
using System.Text.Json.Serialization;

namespace TorraZo.Core.Api;

public sealed record RegisterDeviceResponse(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("alexa_endpoint_id")] string AlexaEndpointId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("mac_address")] string MacAddress,
    [property: JsonPropertyName("broadcast_ip")] string BroadcastIp,
    [property: JsonPropertyName("device_token")] string DeviceToken,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt);

/// <summary>
/// The JSON puts the device under a "device" key, so this internal wrapper matches that shape and
/// its Device property gives the public record.
/// </summary>
internal sealed record RegisterDeviceEnvelope(
    [property: JsonPropertyName("device")] RegisterDeviceResponse Device);
