namespace TorraZo.Core.Network;

/// <summary>One network adapter as the platform enumerator sees it.</summary>
/// <param name="NetworkName">The connection name Windows shows for the adapter (its alias).</param>
/// <param name="IsPhysicalUp">Whether the physical link reports connected.</param>
/// <param name="InterfaceId">The adapter's per-instance id, stable across MAC rotation.</param>
public sealed record NetworkAdapter(
    string Name,
    string MacAddress,
    bool IsUp,
    bool IsWakeCapable,
    AdapterKind Kind,
    string? NetworkName = null,
    bool IsPhysicalUp = false,
    string? InterfaceId = null)
{
    public string? Alias => NetworkName;

    public bool IsConnected => IsPhysicalUp;

    public string? StableId => InterfaceId;
}
