namespace TorraZo.Core.Credentials
{
    /// <summary>
    /// Outcome of a credential read, split by *why* the value is missing.
    /// Exists because the device API key and the relay session token are
    /// DPAPI-encrypted for the linking account's Windows user, and that user
    /// can stop being able to decrypt them without the daemon deleting the
    /// secret: after a Windows update, a password reset, or a lost DPAPI
    /// master key. A flat Get() flattens "the user never paired" and "your
    /// pairing exists but is unreadable by the account this task runs under"
    /// into the same null — and the second case, left unflagged, reads as
    /// "awaiting website pairing" forever.
    /// </summary>
    public readonly record struct CredentialReadResult(
        CredentialReadStatus Status,
        string? Value)
    {
        /// <summary>The secret does not exist: never paired, or Reset was hit.</summary>
        public static readonly CredentialReadResult Absent =
            new(CredentialReadStatus.Absent, Value: null);

        /// <summary>
        /// A ciphertext is stored but decryption is refused — the account
        /// that can decrypt it is not the account the daemon runs under.
        /// Recovery is interactive: sign out / reboot so the task starts
        /// under the account that paired, or re-pair under the account the
        /// task runs as.
        /// </summary>
        public static readonly CredentialReadResult Undecryptable =
            new(CredentialReadStatus.Undecryptable, Value: null);

        /// <summary>Successful decrypt carrying the plaintext value.</summary>
        public static CredentialReadResult Decrypted(string value) =>
            new(CredentialReadStatus.Decrypted, value);
    }

    /// <summary>
    /// Secure secret persistence. The device API key doesn't go in
    /// agent-config.json — that file is in the user-writable %APPDATA%\TorraZo\
    /// directory, so any process running as the same user could exfiltrate the
    /// key by reading a single plain-text field. Implementations keep secrets in
    /// protected per-user storage instead, so a casual file copy won't reveal them.
    /// </summary>
    public interface ICredentialStore
    {
        /// <summary>
        /// Returns the decrypted value, or null when nothing usable is stored.
        /// Kept for existing callers; it cannot say WHY it is null —
        /// credential-reading code should use <see cref="Read"/> instead.
        /// </summary>
        string? Get(string key);

        /// <summary>
        /// Writes under the same key that Get, Read and Remove use. A stored value is not
        /// guaranteed to read back: per CredentialReadResult it can come back Undecryptable when
        /// the reading Windows account cannot decrypt it. Callers should check Read's Status rather
        /// than assume Decrypted. The default Read cannot report Undecryptable; only a store that
        /// overrides it can.
        /// </summary>
        void Set(string key, string value);

        /// <summary>No-op when the key doesn't exist.</summary>
        void Remove(string key);

        /// <summary>
        /// Default bridges any store that only implements the legacy Get:
        /// null → Absent (the honest answer for a store that cannot
        /// distinguish). Stores that CAN tell undecryptable from absent
        /// override this.
        /// </summary>
        public CredentialReadResult Read(string key) =>
            Get(key) is { } value
                ? CredentialReadResult.Decrypted(value)
                : CredentialReadResult.Absent;
    }
}
