/*
 * Gathers every string key the app can ask for: quoted identifiers in .cs sources, bracketed ones
 * in .xaml files, and the literal public constants on Strings. It checks that each key resolves in
 * the English resource set. It then runs I18nDiagnostic and requires a complete result that names
 * every supported language.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using TorraZo.App.Diagnostic;
using TorraZo.App.Localization;
using TorraZo.Core.Localization;

namespace TorraZo.Tests.Localization;

public sealed class I18nDiagnosticTests
{
    /// <summary>
    /// Every key the code looks up stands in the English table, and --diagnose-i18n finds every language holding every
    /// English key with the English placeholders.
    /// </summary>
    [Fact]
    public void EveryKeyTheCodeLooksUpIsInEveryLanguageWithTheEnglishPlaceholders()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output directory until a parent holds the app folder, so the test
        // binaries must sit somewhere below that folder's parent.
        while (!Directory.Exists(Path.Combine(root.FullName, "001_TorraZoApp")))
        {
            root = root.Parent!;
        }

        var source = Path.Combine(root.FullName, "001_TorraZoApp", "src");
        // The key pattern is an upper-case letter, a lower-case letter, more letters, an
        // underscore, then letters and underscores, as in "Tray_Menu_Quit". Any other quoted
        // string of that shape is also treated as a key and must exist in English.
        var keys = Directory.EnumerateFiles(source, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), "\"([A-Z][a-z][A-Za-z]*_[A-Za-z_]+)\""))
            .Concat(Directory.EnumerateFiles(source, "*.xaml", SearchOption.AllDirectories)
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"\[([A-Z][a-z][A-Za-z]*_[A-Za-z_]+)\]")))
            .Select(match => match.Groups[1].Value)
            .Concat(typeof(Strings).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(field => field.IsLiteral)
                .Select(field => (string)field.GetRawConstantValue()!))
            .Distinct();
        // With InvariantCulture and tryParents false, this reads the neutral English table itself,
        // so a key present only in another language still fails.
        var english = Strings.Resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;

        // Guards the scan: if the patterns matched nothing, the next assertion would pass with an
        // empty list.
        Assert.Contains("Tray_Tooltip_Prefix", keys);
        Assert.Equal([], keys.Where(key => english.GetString(key) is null).ToArray());

        var report = new StringWriter();
        // The report becomes the failure message, so the gaps it lists show up in the test output.
        Assert.True(I18nDiagnostic.Run(report), report.ToString());
        Assert.EndsWith("result=complete" + Environment.NewLine, report.ToString());
        // The trailing space stops a tag from matching as the start of a longer tag in the report.
        Assert.All(SupportedLanguages.All, language => Assert.Contains($"language={language.Tag} ", report.ToString()));
    }
}
