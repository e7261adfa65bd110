namespace TorraZo.Core.Credentials;

/// <summary>Credential-store keys for relay secrets and the re-activation targeting marker.</summary>
public static class RelayCredentialKeys
{
    /// <summary>DPAPI-protected primary-adapter MAC recorded on activation and on each successful target push.</summary>
    public const string ActivatedMac = "relay_activated_mac";
}
