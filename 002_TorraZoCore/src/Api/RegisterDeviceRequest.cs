/*
 * Carries a device's name, MAC address and broadcast IP, written out under snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace TorraZo.Core.Api;

public sealed record RegisterDeviceRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("mac_address")] string MacAddress,
    [property: JsonPropertyName("broadcast_ip")] string BroadcastIp);
