using TorraZo.Core.Network;

namespace TorraZo.App.Diagnostic;

/// <summary>
/// Writes what the adapter enumerator sees, one line per adapter, for the headless
/// <c>--diagnose-adapters</c> report.
/// </summary>
internal static class AdapterDiagnostic
{
    public static void Run(INetworkAdapterEnumerator enumerator, TextWriter writer)
    {
        var adapters = enumerator.Enumerate();
        writer.WriteLine($"adapters: {adapters.Count}");
        foreach (var adapter in adapters)
        {
            writer.WriteLine(
                $"name=\"{adapter.Name}\" mac={adapter.MacAddress} kind={adapter.Kind} up={adapter.IsUp} wake_capable={adapter.IsWakeCapable}");
        }
    }
}
