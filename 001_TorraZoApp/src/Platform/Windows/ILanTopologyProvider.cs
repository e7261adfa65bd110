/*
 * Resolves the LAN topology, optionally for a selected MAC address.
 */
using System.Collections.Concurrent;
using TorraZo.Core.Network;

namespace TorraZo.App.Platform.Windows;

public interface ILanTopologyProvider
{
    /// <summary>
    /// Returns null when no topology is resolved.
    /// </summary>
    LanTopology? Resolve(string? selectedMac);
}
