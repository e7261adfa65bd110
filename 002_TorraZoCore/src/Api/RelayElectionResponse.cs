/*
 * Holds a relay election result read from JSON, where Used is nullable, unlike Elected and Limit.
 */
using System.Text.Json.Serialization;

namespace TorraZo.Core.Api;

public sealed record RelayElectionResponse(
    [property: JsonPropertyName("elected")] bool Elected,
    [property: JsonPropertyName("used")] int? Used,
    [property: JsonPropertyName("limit")] int Limit);
