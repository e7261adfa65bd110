using System.ComponentModel;
using System.Globalization;
using TorraZo.Core.Localization;

namespace TorraZo.App.Localization;

/// <summary>
/// The process-wide UI language. Views bind to the indexer (<c>[Key]</c>); switching the culture raises
/// <see cref="CultureChanged"/> and refreshes every binding.
/// </summary>
public sealed class LocalizationManager : INotifyPropertyChanged
{
    public static LocalizationManager Instance { get; } = new();

    public event EventHandler? CultureChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string CurrentTag { get; private set; } = SupportedLanguages.DefaultTag;

    public string this[string key] => Strings.Get(key, CultureInfo.GetCultureInfo(CurrentTag));

    /// <summary>Switches to <paramref name="tag"/>; an unsupported tag keeps the current language.</summary>
    public void SetCulture(string tag)
    {
        var canonical = SupportedLanguages.Canonicalize(tag);
        if (canonical is null)
        {
            return;
        }

        StartupCulture.Apply(canonical);
        CurrentTag = canonical;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }
}
