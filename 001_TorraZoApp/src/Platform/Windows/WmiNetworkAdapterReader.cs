using System.Management;
using System.Runtime.InteropServices;
using TorraZo.Core.Api;
using TorraZo.Core.Logging;

namespace TorraZo.App.Platform.Windows;

/// <summary>
/// Reads the physical adapters from WMI (<c>Win32_NetworkAdapter</c>) and marks each wake-capable when the
/// wake query names its device. When the wake query fails, the devices WMI lists under
/// <c>MSPower_DeviceWakeEnable</c> are used instead; both events are counted on the telemetry recorder.
/// </summary>
internal sealed class WmiNetworkAdapterReader : IWmiNetworkAdapterReader
{
    private const string AdapterQuery =
        "SELECT Name, MACAddress, NetEnabled, AdapterTypeId, Manufacturer, PNPDeviceID, NetConnectionID, NetConnectionStatus " +
        "FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE AND MACAddress IS NOT NULL";

    private readonly INetworkAdapterWakeReader _wakeReader;
    private readonly ILogger? _logger;
    private readonly IAgentNicWakeQueryTelemetryRecorder? _telemetry;

    public WmiNetworkAdapterReader()
        : this(new PowercfgWakeReader(), null, null)
    {
    }

    public WmiNetworkAdapterReader(ILogger logger, IAgentNicWakeQueryTelemetryRecorder? telemetry)
        : this(new PowercfgWakeReader(), logger, telemetry)
    {
    }

    internal WmiNetworkAdapterReader(
        INetworkAdapterWakeReader wakeReader,
        ILogger? logger,
        IAgentNicWakeQueryTelemetryRecorder? telemetry)
    {
        _wakeReader = wakeReader;
        _logger = logger;
        _telemetry = telemetry;
    }

    public IReadOnlyList<WmiNetworkAdapterSnapshot> Query()
    {
        var adapters = new List<WmiNetworkAdapterSnapshot>();
        using (var searcher = new ManagementObjectSearcher(AdapterQuery))
        using (var results = searcher.Get())
        {
            foreach (var item in results)
            {
                using (item)
                {
                    adapters.Add(new WmiNetworkAdapterSnapshot(
                        Name: item["Name"] as string ?? string.Empty,
                        MacAddress: item["MACAddress"] as string ?? string.Empty,
                        IsUp: item["NetEnabled"] as bool? ?? false,
                        IsWakeCapable: false,
                        AdapterTypeId: item["AdapterTypeId"] is { } typeId ? Convert.ToInt32(typeId) : null,
                        Manufacturer: item["Manufacturer"] as string,
                        PnpDeviceId: item["PNPDeviceID"] as string,
                        NetConnectionId: item["NetConnectionID"] as string,
                        NetConnectionStatus: item["NetConnectionStatus"] is { } status ? Convert.ToInt32(status) : null));
                }
            }
        }

        var wakeKeys = ReadWakeCapableKeys();
        return adapters
            .Select(adapter => adapter with
            {
                IsWakeCapable = wakeKeys.Contains(adapter.Name) ||
                                (adapter.PnpDeviceId is { } pnpId && wakeKeys.Contains(pnpId))
            })
            .ToArray();
    }

    /// <summary>
    /// An empty set (no adapter wake-capable) when both the wake query and its fallback fail.
    /// </summary>
    private IReadOnlySet<string> ReadWakeCapableKeys()
    {
        var result = _wakeReader.QueryWakeCapableKeys();
        if (result.Succeeded)
        {
            return result.WakeCapableKeys;
        }

        _telemetry?.RecordNicWakeQueryFailed();
        _logger?.Log(LogLevel.Warn, "nic_wake_query_failed", new { reason = result.FailureReason });

        try
        {
            var fallback = ReadWakeEnableInstances();
            _telemetry?.RecordNicWakeQueryFallbackUsed();
            _logger?.Log(LogLevel.Info, "nic_wake_query_fallback_used", new { devices = fallback.Count });
            return fallback;
        }
        catch (Exception exception) when (exception is ManagementException or COMException or UnauthorizedAccessException)
        {
            _logger?.Log(LogLevel.Warn, "nic_wake_query_fallback_failed", new { exception_type = exception.GetType().Name });
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Each instance name is the device's PnP instance id followed by "_0"; the suffix is cut so the key
    /// matches <c>Win32_NetworkAdapter.PNPDeviceID</c>.
    /// </summary>
    private static IReadOnlySet<string> ReadWakeEnableInstances()
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT InstanceName FROM MSPower_DeviceWakeEnable");
        using var results = searcher.Get();
        foreach (var item in results)
        {
            using (item)
            {
                if (item["InstanceName"] is string instanceName && instanceName.Length > 0)
                {
                    var suffix = instanceName.LastIndexOf('_');
                    keys.Add(suffix > 0 ? instanceName[..suffix] : instanceName);
                }
            }
        }

        return keys;
    }
}
