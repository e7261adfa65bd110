/*
 * Reduces an informational version string to a bare major.minor.patch triple, or "unknown" when it
 * cannot.
 */
namespace TorraZo.Core.Api;

public static class AgentVersionNormalizer
{
    public static string Normalize(string? informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            return "unknown";
        }

        var core = informationalVersion;
        // Build metadata after '+' is cut first, then any suffix after '-'; e.g. "1.4.2-beta+abc"
        // becomes "1.4.2".
        var plusIndex = core.IndexOf('+');
        if (plusIndex >= 0)
        {
            core = core[..plusIndex];
        }

        var dashIndex = core.IndexOf('-');
        if (dashIndex >= 0)
        {
            core = core[..dashIndex];
        }

        var parts = core.Split('.');
        if (parts.Length < 3)
        {
            return "unknown";
        }

        for (var i = 0; i < 3; i++)
        {
            if (!IsNonNegativeInteger(parts[i]))
            {
                return "unknown";
            }
        }

        return string.Join('.', parts[0], parts[1], parts[2]);
    }

    private static bool IsNonNegativeInteger(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return false;
        }

        foreach (var c in s)
        {
            // Only ASCII digits pass, so signs and spaces are rejected, while leading zeros are
            // kept.
            if (c is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }
}
