using System.Text.Json.Nodes;

namespace TorraZo.Core.Logging;

/// <summary>
/// Recursively walks a <see cref="JsonNode"/> tree and replaces the value of every
/// field whose canonical key matches a known secret name with the literal
/// <see cref="RedactedPlaceholder"/>. The set of canonical names lives here so
/// snake_case, camelCase and PascalCase keys all redact through the same path.
/// </summary>
/// <remarks>
/// Comparison is done on canonical form: the input key is converted to
/// snake_case and compared against the static set. <c>session_token</c>,
/// <c>sessionToken</c>, and <c>SessionToken</c> all collide after canonicalization.
/// </remarks>
public static class SensitiveFieldRedactor
{
    public const string RedactedPlaceholder = "[REDACTED]";

    private static readonly HashSet<string> RedactedCanonicalFields = new(StringComparer.Ordinal)
    {
        "session_token",
        "device_token",
    };

    public static JsonNode Redact(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied to a list first because assigning obj[key] while enumerating the
                // object would break the enumeration.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    // A match replaces the whole value, even an object or array, so nothing under
                    // a secret key is walked. A JSON null value reaches Redact as null and is
                    // returned unchanged by the default branch.
                    if (RedactedCanonicalFields.Contains(Canonicalize(key)))
                        obj[key] = RedactedPlaceholder;
                    else
                        Redact(obj[key]!);
                }
                return obj;
            case JsonArray arr:
                foreach (var item in arr) Redact(item!);
                return arr;
            default:
                return node;
        }
    }

    /// <summary>
    /// Converts any camelCase / PascalCase / mixed-case identifier to its snake_case
    /// equivalent, preserving existing underscores. <c>SessionToken</c> -> <c>session_token</c>,
    /// <c>deviceToken</c> -> <c>device_token</c>, <c>device_token</c> -> <c>device_token</c>.
    /// </summary>
    public static string Canonicalize(string key)
    {
        // Null and empty keys come back unchanged, and neither matches a secret name.
        if (string.IsNullOrEmpty(key)) return key;
        var sb = new System.Text.StringBuilder(key.Length + 4);
        for (int i = 0; i < key.Length; i++)
        {
            var c = key[i];
            // An underscore goes only before an upper-case letter that follows a lower-case letter
            // or digit. So userID becomes user_id, but HTTPToken becomes httptoken without
            // splitting the acronym.
            if (i > 0 && char.IsUpper(c))
            {
                var prev = key[i - 1];
                if (char.IsLower(prev) || char.IsDigit(prev))
                    sb.Append('_');
            }
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }
}
