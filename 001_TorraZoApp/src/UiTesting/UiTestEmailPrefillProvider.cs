/*
 * Suggests the email given at construction on every call, or none when it was null.
 */
using TorraZo.App.Setup;

namespace TorraZo.App.UiTesting;

internal sealed class UiTestEmailPrefillProvider : IEmailPrefillProvider
{
    private readonly string? _email;

    public UiTestEmailPrefillProvider(string? email)
    {
        _email = email;
    }

    public string? GetSuggestedEmail() => _email;
}
