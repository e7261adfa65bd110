using TorraZo.Core.Localization;

namespace TorraZo.App.Setup.ViewModels;

/// <summary>
/// Drives the top-right language-pill segmented control on every wizard screen.
/// Each pill carries its own tag/autonym/short-code so the XAML can bind via
/// <c>ItemsControl</c> without per-screen literals; selection state lives on
/// the VM so the active segment highlights across all screens uniformly.
/// </summary>
internal sealed class LanguagePillViewModel : ObservableObject
{
    private readonly Action<string> _persistLanguage;
    private readonly Action<string> _applyLiveSwitch;
    private string _selectedTag;

    public LanguagePillViewModel(
        Action<string> persistLanguage,
        string initialTag,
        Action<string> applyLiveSwitch)
    {
        _persistLanguage = persistLanguage;
        _applyLiveSwitch = applyLiveSwitch;

        Options = SupportedLanguages.All
            .Select(lang => new LanguagePillOption(lang.Tag, lang.Autonym, lang.ShortCode))
            .ToArray();
        // The initial tag is canonicalised, and anything Canonicalize rejects falls back to "en".
        _selectedTag = SupportedLanguages.Canonicalize(initialTag) ?? SupportedLanguages.DefaultTag;
        SyncSelection();
    }

    public IReadOnlyList<LanguagePillOption> Options { get; }

    public string SelectedTag => _selectedTag;

    /// <summary>
    /// With no matching option, the short code falls back to "EN".
    /// </summary>
    public string ActiveShortCode =>
        Options.FirstOrDefault(o => string.Equals(o.Tag, _selectedTag, StringComparison.OrdinalIgnoreCase))
            ?.ShortCode
        ?? SupportedLanguages.DefaultTag.ToUpperInvariant();

    /// <summary>
    /// Persist + apply the chosen tag. Canonicalises the input so an alias
    /// collapses to the supported tag before it is persisted; picking the
    /// already-selected language does nothing.
    /// </summary>
    public void Select(string tag)
    {
        string? canonical = SupportedLanguages.Canonicalize(tag);
        // Unsupported tags are ignored. The comparison is case-insensitive, so "EN" against a
        // selected "en" counts as the same language and does nothing.
        if (canonical is null || string.Equals(canonical, _selectedTag, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Persisted before the live switch, so the choice is already saved if applying it throws.
        _persistLanguage(canonical);

        if (SetProperty(ref _selectedTag, canonical, nameof(SelectedTag)))
        {
            // Every option is rewritten, so the previous pill is cleared in the same pass.
            SyncSelection();
            OnPropertyChanged(nameof(ActiveShortCode));
        }

        _applyLiveSwitch(canonical);
    }

    private void SyncSelection()
    {
        foreach (LanguagePillOption option in Options)
        {
            option.IsSelected = string.Equals(option.Tag, _selectedTag, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/// <summary>
/// Single language-pill segment. <see cref="IsSelected"/> flips under the
/// owning <see cref="LanguagePillViewModel"/> so exactly one segment is
/// highlighted at a time.
/// </summary>
internal sealed class LanguagePillOption : ObservableObject
{
    private bool _isSelected;

    public LanguagePillOption(string tag, string autonym, string shortCode)
    {
        Tag = tag;
        Autonym = autonym;
        ShortCode = shortCode;
    }

    public string Tag { get; }

    public string Autonym { get; }

    public string ShortCode { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
