using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using TorraZo.App.Localization;
using TorraZo.Core.Localization;

namespace TorraZo.App.Diagnostic;

/// <summary>
/// Writes, for each supported language, the string-table keys it lacks and those whose placeholders
/// differ from English, for the headless <c>--diagnose-i18n</c> report. The English table is the
/// list of keys.
/// </summary>
internal static partial class I18nDiagnostic
{
    /// <summary>Returns whether every language holds every English key with the same placeholders.</summary>
    public static bool Run(TextWriter writer)
    {
        var english = ReadTable(CultureInfo.InvariantCulture);
        var complete = true;
        foreach (var language in SupportedLanguages.All)
        {
            // Only the language's own table counts: a key read through the English fallback is missing.
            var table = ReadTable(CultureInfo.GetCultureInfo(language.Tag));
            var missing = english.Keys.Where(key => !table.ContainsKey(key)).Order(StringComparer.Ordinal).ToList();
            var mismatched = english.Keys
                .Where(key => table.TryGetValue(key, out var text) && Placeholders(text) != Placeholders(english[key]))
                .Order(StringComparer.Ordinal)
                .ToList();
            complete &= missing.Count == 0 && mismatched.Count == 0;

            writer.WriteLine($"language={language.Tag} keys={english.Count - missing.Count}/{english.Count} missing={missing.Count} placeholder_mismatches={mismatched.Count}");
            foreach (var key in missing)
            {
                writer.WriteLine($"  missing {key}");
            }

            foreach (var key in mismatched)
            {
                writer.WriteLine($"  placeholders {key} en={Placeholders(english[key])} {language.Tag}={Placeholders(table[key])}");
            }
        }

        writer.WriteLine(complete ? "result=complete" : "result=incomplete");
        return complete;
    }

    /// <summary>The table of one culture alone, without its parents; empty when the culture has none.</summary>
    private static Dictionary<string, string> ReadTable(CultureInfo culture)
    {
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        var set = Strings.Resources.GetResourceSet(culture, createIfNotExists: true, tryParents: false);
        if (set is null)
        {
            return table;
        }

        foreach (DictionaryEntry entry in set)
        {
            if (entry.Value is string text)
            {
                table[(string)entry.Key] = text;
            }
        }

        return table;
    }

    /// <summary>The distinct placeholder indexes in order, e.g. "{0}{1}"; "-" when there are none.</summary>
    private static string Placeholders(string text)
    {
        var indexes = PlaceholderPattern().Matches(text)
            .Select(match => int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
            .Distinct()
            .Order()
            .Select(index => $"{{{index}}}");
        var joined = string.Concat(indexes);
        return joined.Length == 0 ? "-" : joined;
    }

    [GeneratedRegex(@"\{(\d+)[^{}]*\}")]
    private static partial Regex PlaceholderPattern();
}
