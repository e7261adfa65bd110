/*
 * Maps the JSON activation reply's snake_case keys onto a record, and Name falls back to null when
 * the key is absent.
 */
using System.Text.Json.Serialization;

namespace TorraZo.Core.Api;

public sealed record ActivateResponse(
    [property: JsonPropertyName("session_token")] string SessionToken,
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("name")] string? Name = null);
