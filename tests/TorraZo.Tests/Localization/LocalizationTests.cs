/*
 * Checks that LocalizationManager switches the UI text and raises CultureChanged only for
 * supported tags. It also checks that StartupCulture picks the stored preference first, then the
 * language of the OS UI culture. The tests change process-wide culture and the shared instance, so
 * Dispose puts back English, clears the default thread culture and restores the UI culture
 * captured at construction.
 */
using System.Globalization;
using TorraZo.App.Localization;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Localization;

/// <summary>These tests switch the process UI culture, so they run alone and put it back.</summary>
[Collection(nameof(UiCultureCollection))]
public sealed class LocalizationTests : IDisposable
{
    /// <summary>
    /// Captured before any test changes it, so Dispose can put it back.
    /// </summary>
    private readonly CultureInfo _uiCulture = CultureInfo.CurrentUICulture;

    public void Dispose()
    {
        LocalizationManager.Instance.SetCulture("en");
        CultureInfo.DefaultThreadCurrentUICulture = null;
        CultureInfo.CurrentUICulture = _uiCulture;
    }

    [Fact]
    public void SetCulture_SwitchesTheTextAndRaisesCultureChanged_UnsupportedTagKeepsIt()
    {
        var manager = new LocalizationManager();
        var raised = 0;
        manager.CultureChanged += (_, _) => raised++;

        // Upper-case "DE" is accepted and stored as "de". Strings.Get without an explicit culture
        // then follows the manager.
        manager.SetCulture("DE");

        Assert.Equal(("de", 1), (manager.CurrentTag, raised));
        Assert.Equal("Beenden", Strings.Get("Tray_Menu_Quit"));
        Assert.Equal("Beenden", manager["Tray_Menu_Quit"]);
        // An explicit culture overrides the current one.
        Assert.Equal("Sair", Strings.Get("Tray_Menu_Quit", CultureInfo.GetCultureInfo("pt-BR")));

        // An unsupported tag changes nothing: the tag stays the same and no second event is
        // raised.
        manager.SetCulture("tlh");

        Assert.Equal(("de", 1), (manager.CurrentTag, raised));
        Assert.Equal("Beenden", manager["Tray_Menu_Quit"]);
    }

    /// <summary>
    /// Rows: a supported preference beats the OS; no preference falls back to the OS language with
    /// the region dropped, so de-AT gives de; an unsupported preference also falls back to the OS.
    /// </summary>
    [Theory]
    [InlineData("it", "fr-FR", "it")]
    [InlineData(null, "de-AT", "de")]
    [InlineData("tlh", "ja-JP", "ja")]
    public void ApplyFromPreference_PrefersTheStoredLanguageThenTheOsCulture(string? preference, string os, string expected)
    {
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(os);

        var tag = StartupCulture.ApplyFromPreference(preference);

        Assert.Equal(expected, tag);
        Assert.Equal(expected, LocalizationManager.Instance.CurrentTag);
        Assert.Equal(expected, CultureInfo.CurrentUICulture.Name);
        Assert.Equal(Strings.Get("Tray_Menu_Quit", CultureInfo.GetCultureInfo(expected)), Strings.Get("Tray_Menu_Quit"));
    }
}
