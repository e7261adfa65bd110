namespace TorraZo.Core.Network;

/// <summary>The LAN an adapter sits on: its directed broadcast address and subnet prefix length.</summary>
public sealed record LanTopology(string? BroadcastIp, int? PrefixLength);
