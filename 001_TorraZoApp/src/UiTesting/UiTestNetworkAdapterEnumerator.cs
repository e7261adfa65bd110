/*
 * Returns the same adapter list, fixed at construction, on every enumeration, so tests decide
 * which adapters are found.
 */
using TorraZo.Core.Network;

namespace TorraZo.App.UiTesting;

internal sealed class UiTestNetworkAdapterEnumerator : INetworkAdapterEnumerator
{
    private readonly IReadOnlyList<NetworkAdapter> _adapters;

    public UiTestNetworkAdapterEnumerator(IReadOnlyList<NetworkAdapter> adapters)
    {
        _adapters = adapters;
    }

    public IReadOnlyList<NetworkAdapter> Enumerate() => _adapters;
}
