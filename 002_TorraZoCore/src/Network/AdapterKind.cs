namespace TorraZo.Core.Network;

/// <summary>Enumeration of adapter kinds used by candidate eligibility.</summary>
public enum AdapterKind
{
    /// <summary>
    /// Unknown is the default (0) value for an unset adapter kind.
    /// </summary>
    Unknown,
    Ethernet,
    WiFi,
    Virtual,
    Vpn,
    Loopback,
    Bluetooth,
}
