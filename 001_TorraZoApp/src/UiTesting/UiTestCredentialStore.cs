/*
 * Backs the credential store with an in-memory dictionary for UI tests, optionally seeded with
 * initial values.
 */
using TorraZo.Core.Credentials;

namespace TorraZo.App.UiTesting;

internal sealed partial class UiTestCredentialStore : ICredentialStore
{
    public UiTestCredentialStore(IReadOnlyDictionary<string, string>? seedValues = null)
    {
        // Seed entries are copied into a new dictionary, and the ordinal comparer makes keys
        // case-sensitive.
        _values = seedValues is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(seedValues, StringComparer.Ordinal);
    }

    public string? Get(string key)
    {
        // Returns null for an absent key.
        return _values.TryGetValue(key, out var value) ? value : null;
    }

    public void Set(string key, string value)
    {
        // Set overwrites an existing key, and Remove ignores a key that is absent.
        _values[key] = value;
    }

    public void Remove(string key)
    {
        _values.Remove(key);
    }
}
