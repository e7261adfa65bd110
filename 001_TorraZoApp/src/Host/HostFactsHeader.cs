using TorraZo.Core.Network;

namespace TorraZo.App.Host;

/// <summary>
/// Connect headers with facts about the selected adapter: its kind (lower-case, e.g. "ethernet", "wifi") and
/// whether it can wake the PC ("true" / "false"). An unknown fact (null) sends no header, so the service reads
/// absence as "not known".
/// </summary>
internal static class HostFactsHeader
{
    public const string AdapterKindHeader = "X-Host-Adapter-Kind";
    public const string WakeCapableHeader = "X-Host-Wake-Capable";

    public static void Apply(Dictionary<string, string> headers, AdapterKind? adapterKind, bool? wakeCapable)
    {
        if (adapterKind is { } kind)
        {
            headers[AdapterKindHeader] = kind.ToString().ToLowerInvariant();
        }

        if (wakeCapable is { } capable)
        {
            headers[WakeCapableHeader] = capable ? "true" : "false";
        }
    }
}
