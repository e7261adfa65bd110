namespace TorraZo.App.UiTesting;

internal sealed partial class UiTestCredentialStore
{
    /// <summary>
    /// The stored credentials; the constructor sets the ordinal comparer.
    /// </summary>
    private readonly Dictionary<string, string> _values;
}
