namespace TorraZo.Core.Localization;

/// <summary>
/// A UI language: its BCP-47 tag and its name written in that language.
/// </summary>
public sealed record SupportedLanguage(string Tag, string Autonym)
{
    /// <summary>
    /// The primary subtag in upper case, e.g. <c>pt-BR</c> -> <c>PT</c>.
    /// </summary>
    public string ShortCode
    {
        get
        {
            // A tag without a dash is used whole, so ja gives JA.
            var dash = Tag.IndexOf('-', StringComparison.Ordinal);
            return (dash < 0 ? Tag : Tag.Substring(0, dash)).ToUpperInvariant();
        }
    }
}
