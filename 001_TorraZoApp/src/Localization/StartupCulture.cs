using System.Globalization;
using TorraZo.Core.Localization;

namespace TorraZo.App.Localization;

/// <summary>Picks and applies the UI language at start.</summary>
public static class StartupCulture
{
    /// <summary>
    /// The stored preference if supported, else the OS culture, else <see cref="SupportedLanguages.DefaultTag"/>;
    /// applies it to the process and <see cref="LocalizationManager.Instance"/> and returns its tag.
    /// </summary>
    public static string ApplyFromPreference(string? preferredLanguage)
    {
        var tag = LanguageResolver.Resolve(preferredLanguage, CultureInfo.CurrentUICulture);
        LocalizationManager.Instance.SetCulture(tag);
        return tag;
    }

    /// <summary>Sets the process UI culture (and that of threads started later) to <paramref name="tag"/>.</summary>
    public static void Apply(string tag)
    {
        var culture = CultureInfo.GetCultureInfo(tag);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }
}
