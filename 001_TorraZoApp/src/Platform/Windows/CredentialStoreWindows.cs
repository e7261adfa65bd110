using System.Security.Cryptography;
using System.Text;
using TorraZo.Core.Credentials;
using TorraZo.Core.Logging;

namespace TorraZo.App.Platform.Windows;

/// <summary>
/// Keeps each secret in the Windows Credential Manager, encrypted with DPAPI for the current Windows user,
/// so none is written to agent-config.json. An entry another account encrypted reads as
/// <see cref="CredentialReadStatus.Undecryptable"/>, not as absent.
/// </summary>
internal sealed class CredentialStoreWindows : ICredentialStore
{
    private const string TargetPrefix = "TorraZo/";

    private readonly IWindowsCredentialManager _credentialManager;
    private readonly ILogger? _logger;

    public CredentialStoreWindows(ILogger? logger = null)
        : this(new WindowsCredentialManager(), logger)
    {
    }

    internal CredentialStoreWindows(IWindowsCredentialManager credentialManager, ILogger? logger = null)
    {
        _credentialManager = credentialManager;
        _logger = logger;
    }

    public string? Get(string key) => Read(key).Value;

    public CredentialReadResult Read(string key)
    {
        var blob = _credentialManager.ReadGenericCredential(TargetName(key));
        if (blob is null)
        {
            return CredentialReadResult.Absent;
        }

        try
        {
            var plain = ProtectedData.Unprotect(blob, optionalEntropy: null, DataProtectionScope.CurrentUser);
            return CredentialReadResult.Decrypted(Encoding.UTF8.GetString(plain));
        }
        catch (CryptographicException exception)
        {
            _logger?.Log(LogLevel.Warn, "credential_undecryptable", new { key, error = exception.GetType().Name });
            return CredentialReadResult.Undecryptable;
        }
    }

    public void Set(string key, string value)
    {
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), optionalEntropy: null, DataProtectionScope.CurrentUser);
        _credentialManager.WriteGenericCredential(TargetName(key), cipher);
    }

    public void Remove(string key) => _credentialManager.DeleteGenericCredential(TargetName(key));

    private static string TargetName(string key) => TargetPrefix + key;
}
