using System.Net.NetworkInformation;

namespace TorraZo.App.Platform.Windows;

/// <summary>
/// Snapshots every interface <see cref="NetworkInterface"/> reports, unfiltered; the enumerator decides which
/// to keep.
/// </summary>
internal sealed class NetworkInterfaceSnapshotReader : INetworkInterfaceSnapshotReader
{
    public IReadOnlyList<NetworkInterfaceSnapshot> GetAll() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Select(networkInterface => new NetworkInterfaceSnapshot(
                Name: networkInterface.Name,
                MacAddress: networkInterface.GetPhysicalAddress().ToString(),
                IsUp: networkInterface.OperationalStatus == OperationalStatus.Up,
                InterfaceType: networkInterface.NetworkInterfaceType,
                Description: networkInterface.Description,
                InterfaceId: networkInterface.Id))
            .ToArray();
}
