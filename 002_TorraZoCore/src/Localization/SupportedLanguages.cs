/*
 * Fixed list of supported UI languages with case-insensitive tag lookups; Canonicalize maps any
 * casing back to the list's spelling, e.g. "PT-br" to "pt-BR".
 */
using System.Collections.Immutable;

namespace TorraZo.Core.Localization;

public static class SupportedLanguages
{
    public const string DefaultTag = "en";

    /// <summary>
    /// Both lookups scan this array in order, so a tag is supported exactly when an entry here
    /// matches it ignoring case.
    /// </summary>
    public static readonly ImmutableArray<SupportedLanguage> All = ImmutableArray.Create(
        new SupportedLanguage("en", "English"),
        new SupportedLanguage("it", "Italiano"),
        new SupportedLanguage("de", "Deutsch"),
        new SupportedLanguage("fr", "Français"),
        new SupportedLanguage("es", "Español"),
        new SupportedLanguage("pt-BR", "Português (BR)"),
        new SupportedLanguage("ja", "日本語"));

    public static bool IsSupported(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return false;
        foreach (var language in All)
        {
            if (string.Equals(language.Tag, tag, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the supported tag in its canonical casing, or null when the
    /// tag is empty or not supported.
    /// </summary>
    public static string? Canonicalize(string? tag)
    {
        // Null, empty and whitespace-only tags return null before the scan; partial tags such as
        // "pt" do not match "pt-BR".
        if (string.IsNullOrWhiteSpace(tag)) return null;
        foreach (var language in All)
        {
            if (string.Equals(language.Tag, tag, StringComparison.OrdinalIgnoreCase))
                return language.Tag;
        }
        return null;
    }
}
