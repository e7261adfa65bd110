namespace TorraZo.Core.Credentials;

/// <summary>Whether a credential entry was present and decrypted, absent, or undecryptable on <see cref="ICredentialStore.Read"/>.</summary>
public enum CredentialReadStatus
{
    /// <summary>No stored entry for the requested key.</summary>
    Absent,

    /// <summary>Entry was present and decrypted successfully.</summary>
    Decrypted,

    /// <summary>Entry exists but could not be decrypted (e.g. DPAPI scope or entropy mismatch).</summary>
    Undecryptable,
}
