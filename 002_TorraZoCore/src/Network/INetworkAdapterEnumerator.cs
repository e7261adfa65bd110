namespace TorraZo.Core.Network;

/// <summary>Enumerates the host's network adapters.</summary>
public interface INetworkAdapterEnumerator
{
    /// <summary>
    /// Returns a fresh snapshot of adapters. The implementation MUST return a new instance of
    /// the list on each call so that eligibility evaluation reads a stable snapshot.
    /// </summary>
    IReadOnlyList<NetworkAdapter> Enumerate();
}
