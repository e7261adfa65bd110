/*
 * Chooses a supported UI language tag. A stored preference wins when Canonicalize accepts it.
 * Otherwise the OS culture is tried as an exact tag, then through a regional fallback table, then
 * up its parent chain by two-letter code, ending at the default tag.
 */
using System.Globalization;

namespace TorraZo.Core.Localization;

/// <summary>
/// Picks the UI language: the user's stored preference when it is supported,
/// otherwise a best guess from the operating system culture, falling back to
/// <see cref="SupportedLanguages.DefaultTag"/>.
/// </summary>
public static class LanguageResolver
{
    /// <summary>
    /// Maps cultures with no exact match to a supported variant; keys compare ignoring case, so
    /// "PT-pt" also yields "pt-BR".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RegionalFallbacks =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["pt"] = "pt-BR",
            ["pt-PT"] = "pt-BR",
            ["es-419"] = "es",
        };

    public static string Resolve(string? preferredLanguage, CultureInfo osCulture)
    {
        ArgumentNullException.ThrowIfNull(osCulture);
        var preferred = SupportedLanguages.Canonicalize(preferredLanguage);
        if (preferred is not null) return preferred;
        return GuessFromOs(osCulture);
    }

    public static string GuessFromOs(CultureInfo osCulture)
    {
        ArgumentNullException.ThrowIfNull(osCulture);
        var name = osCulture.Name;
        var exact = SupportedLanguages.Canonicalize(name);
        if (exact is not null) return exact;
        if (!string.IsNullOrEmpty(name) && RegionalFallbacks.TryGetValue(name, out var regional))
            return regional;

        // Example: de-AT fails the exact and table checks, then its two-letter code "de" matches;
        // the walk ends at the invariant culture, whose Name is empty.
        for (var culture = osCulture; culture is not null && !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
        {
            var twoLetter = culture.TwoLetterISOLanguageName;
            var supported = SupportedLanguages.Canonicalize(twoLetter);
            if (supported is not null) return supported;
            if (RegionalFallbacks.TryGetValue(twoLetter, out var fallback)) return fallback;
            // Stops a culture that is its own parent from looping forever.
            if (ReferenceEquals(culture, culture.Parent)) break;
        }

        return SupportedLanguages.DefaultTag;
    }
}
