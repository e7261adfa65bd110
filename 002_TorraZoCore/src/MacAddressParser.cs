using System.Text.RegularExpressions;

namespace TorraZo.Core;

/// <summary>
/// Validates and normalizes the three accepted MAC address formats into a 6-byte target byte sequence.
/// Accepted: <c>AA:BB:CC:DD:EE:FF</c>, <c>AA-BB-CC-DD-EE-FF</c>, <c>AABBCCDDEEFF</c>.
/// </summary>
public static class MacAddressParser
{
    /// <summary>
    /// Each alternative keeps one separator style throughout, so mixed input such as
    /// AA:BB-CC:DD-EE:FF matches none of them.
    /// </summary>
    private static readonly Regex ValidPattern = new(
        @"^(?:[0-9A-Fa-f]{2}(?::[0-9A-Fa-f]{2}){5}|[0-9A-Fa-f]{2}(?:-[0-9A-Fa-f]{2}){5}|[0-9A-Fa-f]{12})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private const int MacByteLength = 6;

    /// <summary>
    /// Parses a MAC address into its 6-byte form, validating against the three accepted formats.
    /// </summary>
    /// <exception cref="FormatException">If the input doesn't match any accepted format.</exception>
    /// <exception cref="ArgumentNullException">If <paramref name="input"/> is null.</exception>
    public static byte[] Parse(string input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Surrounding whitespace is tolerated, but the error message quotes the untrimmed input.
        var trimmed = input.Trim();

        if (!ValidPattern.IsMatch(trimmed))
        {
            throw new FormatException(
                $"MAC address format invalid: '{input}'. Expected one of AA:BB:CC:DD:EE:FF, AA-BB-CC-DD-EE-FF, or AABBCCDDEEFF.");
        }

        // Separators are stripped only after the pattern check, so what remains is exactly 12 hex
        // digits.
        var hex12 = trimmed.Replace(":", string.Empty, StringComparison.Ordinal)
                           .Replace("-", string.Empty, StringComparison.Ordinal);

        // Twelve hex digits always decode to six bytes.
        var bytes = Convert.FromHexString(hex12);

        if (bytes.Length != MacByteLength)
        {
            throw new FormatException(
                $"MAC address must be {MacByteLength} bytes; got {bytes.Length} from input '{input}'.");
        }

        return bytes;
    }
}
