namespace TorraZo.Core.Activation;

/// <summary>Device identification parameters presented during device activation.</summary>
/// <param name="DeviceName">User-visible device name.</param>
/// <param name="MacAddress">Primary-NIC MAC address.</param>
/// <param name="BroadcastIp">Primary-NIC broadcast IP.</param>
public sealed record DeviceIdentity(string DeviceName, string MacAddress, string BroadcastIp);
