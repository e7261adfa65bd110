/*
 * Lists network adapters on Windows, preferring a WMI query and falling back to a
 * network-interface snapshot when WMI cannot answer. Enumerate runs the WMI read on a background
 * task and waits up to a fixed timeout. If no answer comes, or another query is still running, it
 * reads interface snapshots instead, filters out virtual, VPN, loopback and Bluetooth entries, and
 * maps the rest. Both paths end in a NetworkAdapter with a MAC in colon form and a kind chosen by
 * name tokens before type codes. A lock-guarded task field ensures at most one WMI query runs at a
 * time, even after a timeout.
 */
using System.Net.NetworkInformation;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using TorraZo.Core.Logging;
using TorraZo.Core.Network;

namespace TorraZo.App.Platform.Windows;

public sealed class NicEnumeratorWindows : INetworkAdapterEnumerator
{
    private readonly IWmiNetworkAdapterReader _wmiReader;
    private readonly INetworkInterfaceSnapshotReader _networkInterfaceReader;
    private readonly TimeSpan _wmiTimeout;
    private readonly TorraZo.Core.Logging.ILogger? _logger;
    /// <summary>
    /// Guards every read and write of _inFlightWmiQuery, since Enumerate may be called from several
    /// threads.
    /// </summary>
    private readonly object _wmiQueryLock = new();
    /// <summary>
    /// Holds the last WMI query started. After a timeout it stays set while the task keeps running,
    /// so later calls skip WMI until it finishes.
    /// </summary>
    private Task<IReadOnlyList<WmiNetworkAdapterSnapshot>>? _inFlightWmiQuery;
    /// <summary>
    /// MapWmiSnapshot treats only this NetConnectionStatus value as physically up. Null or any
    /// other status gives false.
    /// </summary>
    private const int NetConnectionStatusConnected = 2;
    /// <summary>
    /// Used only by the snapshot Classify, after the VPN and loopback checks. A "Loopback" name
    /// therefore classes as Loopback, not Virtual.
    /// </summary>
    private static readonly string[] VirtualAdapterTokens =
    [
        "vEthernet",
        "Hyper-V Virtual Ethernet",
        "Docker",
        "VMware",
        "VirtualBox",
        "WSL",
        "Npcap",
        "Loopback"
    ];

    /// <summary>
    /// Checked first in the snapshot Classify, so "WSL VPN" classes as Vpn, not Virtual.
    /// "Tailscale", "ZeroTier" and "Hamachi" are not in FallbackExcludedTokens, so such adapters
    /// pass the fallback filter and come out as Vpn.
    /// </summary>
    private static readonly string[] VpnAdapterTokens =
    [
        "TAP-Windows",
        "OpenVPN",
        "WireGuard",
        "Tailscale",
        "ZeroTier",
        "Hamachi",
        "VPN"
    ];

    /// <summary>
    /// Used only by ShouldIncludeFallbackSnapshot, matched case-insensitively as substrings of the
    /// name or description.
    /// </summary>
    private static readonly string[] FallbackExcludedTokens =
    [
        "vEthernet",
        "Hyper-V",
        "Docker",
        "VMware",
        "VirtualBox",
        "WSL",
        "Npcap",
        "Loopback",
        "WireGuard",
        "OpenVPN",
        "TAP-Windows",
        "TUN",
        "VPN",
        "Bluetooth",
        "Personal Area Network"
    ];

    /// <summary>
    /// Uses an 8-second WMI timeout and no logger.
    /// </summary>
    public NicEnumeratorWindows()
        : this(new WmiNetworkAdapterReader(), new NetworkInterfaceSnapshotReader(), TimeSpan.FromSeconds(8), null)
    {
    }

    public NicEnumeratorWindows(TorraZo.Core.Logging.ILogger logger)
        : this(logger, telemetry: null)
    {
    }

    public NicEnumeratorWindows(
        TorraZo.Core.Logging.ILogger logger,
        TorraZo.Core.Api.IAgentNicWakeQueryTelemetryRecorder? telemetry)
        : this(
            new WmiNetworkAdapterReader(logger, telemetry),
            new NetworkInterfaceSnapshotReader(),
            TimeSpan.FromSeconds(8),
            logger)
    {
    }

    /// <summary>
    /// Lets the caller supply the readers and timeout. The public constructors all delegate here.
    /// </summary>
    internal NicEnumeratorWindows(
        IWmiNetworkAdapterReader wmiReader,
        INetworkInterfaceSnapshotReader networkInterfaceReader,
        TimeSpan wmiTimeout,
        TorraZo.Core.Logging.ILogger? logger = null)
    {
        _wmiReader = wmiReader;
        _networkInterfaceReader = networkInterfaceReader;
        _wmiTimeout = wmiTimeout;
        _logger = logger;
    }

    public IReadOnlyList<TorraZo.Core.Network.NetworkAdapter> Enumerate()
    {
        // Null means WMI was skipped, timed out or failed. An empty list is a valid answer and
        // does not trigger the fallback.
        var wmiSnapshots = TryEnumerateViaWmi();
        if (wmiSnapshots is not null)
        {
            // WMI results are mapped without filtering, so virtual and VPN adapters are returned
            // with their Kind set.
            return wmiSnapshots.Select(MapWmiSnapshot).ToArray();
        }

        // Only the fallback path filters, because interface snapshots carry no wake or connection
        // data to tell real NICs apart.
        return _networkInterfaceReader.GetAll()
            .Where(ShouldIncludeFallbackSnapshot)
            .Select(MapNetworkInterfaceSnapshot)
            .ToArray();
    }

    internal static TorraZo.Core.Network.NetworkAdapter MapWmiSnapshot(WmiNetworkAdapterSnapshot snapshot)
    {
        // Blank NetConnectionId or PnpDeviceId become null rather than an empty string.
        return new TorraZo.Core.Network.NetworkAdapter(
            Name: snapshot.Name,
            MacAddress: NormalizeMacAddress(snapshot.MacAddress),
            IsUp: snapshot.IsUp,
            IsWakeCapable: snapshot.IsWakeCapable,
            Kind: Classify(snapshot),
            NetworkName: string.IsNullOrWhiteSpace(snapshot.NetConnectionId)
                ? null
                : snapshot.NetConnectionId,
            IsPhysicalUp: snapshot.NetConnectionStatus == NetConnectionStatusConnected,
            InterfaceId: string.IsNullOrWhiteSpace(snapshot.PnpDeviceId)
                ? null
                : snapshot.PnpDeviceId);
    }

    internal static TorraZo.Core.Network.NetworkAdapter MapNetworkInterfaceSnapshot(NetworkInterfaceSnapshot snapshot)
    {
        // Interface snapshots have no wake or connection-status data. IsWakeCapable is always
        // false, and IsPhysicalUp mirrors IsUp.
        return new TorraZo.Core.Network.NetworkAdapter(
            Name: snapshot.Name,
            MacAddress: NormalizeMacAddress(snapshot.MacAddress),
            IsUp: snapshot.IsUp,
            IsWakeCapable: false,
            Kind: Classify(snapshot),
            NetworkName: null,
            IsPhysicalUp: snapshot.IsUp,
            InterfaceId: string.IsNullOrWhiteSpace(snapshot.InterfaceId)
                ? null
                : snapshot.InterfaceId);
    }

    /// <summary>
    /// Order matters: name checks run before AdapterTypeId, so a virtual adapter reporting type 0
    /// is still classed Virtual. A null AdapterTypeId yields Unknown.
    /// </summary>
    internal static TorraZo.Core.Network.AdapterKind Classify(WmiNetworkAdapterSnapshot snapshot)
    {
        var name = snapshot.Name;
        // Only the manufacturer needs coalescing. ContainsIgnoreCase already returns false for a
        // null or blank name.
        var manufacturer = snapshot.Manufacturer ?? string.Empty;

        if (ContainsIgnoreCase(name, "loopback"))
        {
            return TorraZo.Core.Network.AdapterKind.Loopback;
        }

        if (ContainsIgnoreCase(name, "vEthernet") ||
            ContainsIgnoreCase(name, "Hyper-V Virtual Ethernet") ||
            ContainsIgnoreCase(name, "Docker"))
        {
            return TorraZo.Core.Network.AdapterKind.Virtual;
        }

        if (ContainsIgnoreCase(name, "TAP-Windows") ||
            ContainsIgnoreCase(name, "OpenVPN") ||
            ContainsIgnoreCase(name, "WireGuard") ||
            ContainsIgnoreCase(manufacturer, "WireGuard LLC"))
        {
            return TorraZo.Core.Network.AdapterKind.Vpn;
        }

        // Example: "Intel Wireless-AC" with AdapterTypeId 0 matches here and is classed WiFi
        // before the type switch runs.
        if (ContainsIgnoreCase(name, "wireless") || ContainsIgnoreCase(name, "wi-fi"))
        {
            return TorraZo.Core.Network.AdapterKind.WiFi;
        }

        if (ContainsIgnoreCase(name, "Bluetooth") ||
            ContainsIgnoreCase(name, "Personal Area Network"))
        {
            return TorraZo.Core.Network.AdapterKind.Bluetooth;
        }

        // Reached only when no name or manufacturer token matched.
        return snapshot.AdapterTypeId switch
        {
            0 => TorraZo.Core.Network.AdapterKind.Ethernet,
            9 => TorraZo.Core.Network.AdapterKind.WiFi,
            _ => TorraZo.Core.Network.AdapterKind.Unknown
        };
    }

    internal static TorraZo.Core.Network.AdapterKind Classify(NetworkInterfaceSnapshot snapshot)
    {
        if (ContainsAny(snapshot.Name, snapshot.Description, VpnAdapterTokens) ||
            snapshot.InterfaceType == NetworkInterfaceType.Ppp)
        {
            return TorraZo.Core.Network.AdapterKind.Vpn;
        }

        // Runs after the VPN check, so a Ppp interface named "loopback" is classed Vpn.
        if (ContainsIgnoreCase(snapshot.Name, "loopback") ||
            ContainsIgnoreCase(snapshot.Description, "loopback") ||
            snapshot.InterfaceType == NetworkInterfaceType.Loopback)
        {
            return TorraZo.Core.Network.AdapterKind.Loopback;
        }

        if (ContainsAny(snapshot.Name, snapshot.Description, VirtualAdapterTokens) ||
            snapshot.InterfaceType is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Slip)
        {
            return TorraZo.Core.Network.AdapterKind.Virtual;
        }

        if (snapshot.InterfaceType == NetworkInterfaceType.Wireless80211 ||
            ContainsIgnoreCase(snapshot.Name, "wi-fi") ||
            ContainsIgnoreCase(snapshot.Name, "wireless") ||
            ContainsIgnoreCase(snapshot.Description, "wi-fi") ||
            ContainsIgnoreCase(snapshot.Description, "wireless"))
        {
            return TorraZo.Core.Network.AdapterKind.WiFi;
        }

        // The "gbe" description check catches Ethernet controllers whose reported type is not one
        // of the Ethernet variants.
        if (IsEthernetInterfaceType(snapshot.InterfaceType) ||
            ContainsIgnoreCase(snapshot.Name, "ethernet") ||
            ContainsIgnoreCase(snapshot.Description, "ethernet") ||
            ContainsIgnoreCase(snapshot.Description, "gbe"))
        {
            return TorraZo.Core.Network.AdapterKind.Ethernet;
        }

        return TorraZo.Core.Network.AdapterKind.Unknown;
    }

    internal static bool ShouldIncludeFallbackSnapshot(NetworkInterfaceSnapshot snapshot)
    {
        // Throws on null, unlike the Classify overloads, which would fail later on member access.
        ArgumentNullException.ThrowIfNull(snapshot);

        if (snapshot.InterfaceType is NetworkInterfaceType.Ppp
            or NetworkInterfaceType.Loopback
            or NetworkInterfaceType.Tunnel
            or NetworkInterfaceType.Slip)
        {
            return false;
        }

        // Example: an Ethernet-typed adapter described as "Hyper-V Virtual Ethernet Adapter" is
        // dropped by the "Hyper-V" token.
        return !ContainsAny(snapshot.Name, snapshot.Description, FallbackExcludedTokens);
    }

    /// <summary>
    /// Maps the type alone. Unlike the snapshot overload, Ppp and Slip fall to Unknown here.
    /// </summary>
    internal static TorraZo.Core.Network.AdapterKind Classify(NetworkInterfaceType interfaceType)
    {
        // The four Ethernet variants here match IsEthernetInterfaceType.
        return interfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => TorraZo.Core.Network.AdapterKind.WiFi,
            NetworkInterfaceType.Ethernet => TorraZo.Core.Network.AdapterKind.Ethernet,
            NetworkInterfaceType.GigabitEthernet => TorraZo.Core.Network.AdapterKind.Ethernet,
            NetworkInterfaceType.FastEthernetFx => TorraZo.Core.Network.AdapterKind.Ethernet,
            NetworkInterfaceType.FastEthernetT => TorraZo.Core.Network.AdapterKind.Ethernet,
            NetworkInterfaceType.Loopback => TorraZo.Core.Network.AdapterKind.Loopback,
            NetworkInterfaceType.Tunnel => TorraZo.Core.Network.AdapterKind.Virtual,
            _ => TorraZo.Core.Network.AdapterKind.Unknown
        };
    }

    internal static string NormalizeMacAddress(string macAddress)
    {
        ArgumentNullException.ThrowIfNull(macAddress);

        // Drops both common separators. Example: " 00-1a-2b-3c-4d-5e " compacts to "001a2b3c4d5e",
        // twelve characters.
        var compact = macAddress.Trim()
            .Replace(":", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);

        // Any other length is returned trimmed and uppercased, unchanged otherwise. An empty
        // string returns empty, and "001A.2B3C.4D5E" (14 characters) stays as is. Hex digits are
        // not validated.
        if (compact.Length != 12)
        {
            return macAddress.Trim().ToUpperInvariant();
        }

        // 17 characters fits twelve hex digits plus five colons.
        var builder = new StringBuilder(17);

        for (var index = 0; index < compact.Length; index += 2)
        {
            if (builder.Length > 0)
            {
                builder.Append(':');
            }

            // Appends two characters per pass. The earlier example becomes "00:1A:2B:3C:4D:5E"
            // after uppercasing.
            builder.Append(compact, index, 2);
        }

        return builder.ToString().ToUpperInvariant();
    }

    private static bool IsEthernetInterfaceType(NetworkInterfaceType interfaceType)
    {
        return interfaceType is NetworkInterfaceType.Ethernet
            or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.GigabitEthernet;
    }

    private static bool ContainsAny(string? primary, string? secondary, IReadOnlyList<string> values)
    {
        // A token matches if it appears in either string, so a match in the description alone is
        // enough.
        return values.Any(value => ContainsIgnoreCase(primary, value) || ContainsIgnoreCase(secondary, value));
    }

    private static bool ContainsIgnoreCase(string? input, string value)
    {
        // Null, empty or whitespace input never matches, whatever the token.
        return !string.IsNullOrWhiteSpace(input) &&
               input.Contains(value, StringComparison.OrdinalIgnoreCase);
    }

    private IReadOnlyList<WmiNetworkAdapterSnapshot>? TryEnumerateViaWmi()
    {
        // Null here means an earlier query is still running, so the caller falls back without
        // starting a second WMI call.
        var queryTask = GetOrStartWmiQuery();
        if (queryTask is null)
        {
            return null;
        }

        try
        {
            // WaitAsync stops only the wait at the timeout, not the query, which keeps running in
            // the background.
            return queryTask.WaitAsync(_wmiTimeout).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (
            exception is TimeoutException or
            ManagementException or
            COMException)
        {
            _logger?.Log(
                LogLevel.Warn,
                "nic_enumerator_wmi_query_failed",
                new
                {
                    exception_type = exception.GetType().Name,
                    message = exception.Message,
                    wmi_timeout_ms = (int)_wmiTimeout.TotalMilliseconds
                });
            return null;
        }
        finally
        {
            // Runs on success and failure. It clears the field only if the task has finished, so a
            // timed-out query still blocks new ones.
            ClearCompletedWmiQuery(queryTask);
        }
    }

    private Task<IReadOnlyList<WmiNetworkAdapterSnapshot>>? GetOrStartWmiQuery()
    {
        lock (_wmiQueryLock)
        {
            // A running query from an earlier timed-out call makes this call skip WMI.
            if (_inFlightWmiQuery is { IsCompleted: false })
            {
                return null;
            }

            if (_inFlightWmiQuery?.IsCompleted == true)
            {
                _inFlightWmiQuery = null;
            }

            // LongRunning hints the scheduler to use a dedicated thread for the blocking WMI call.
            // Passing the reader as state lets the lambda stay static. CancellationToken.None
            // means the query cannot be cancelled once started.
            _inFlightWmiQuery = Task.Factory.StartNew(
                static state => ((IWmiNetworkAdapterReader)state!).Query(),
                _wmiReader,
                CancellationToken.None,
                TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default);

            return _inFlightWmiQuery;
        }
    }

    private void ClearCompletedWmiQuery(Task<IReadOnlyList<WmiNetworkAdapterSnapshot>> queryTask)
    {
        // Skips taking the lock when the task is still running.
        if (!queryTask.IsCompleted)
        {
            return;
        }

        lock (_wmiQueryLock)
        {
            // The reference check stops this call from clearing a newer query that another call
            // started after this one finished.
            if (ReferenceEquals(_inFlightWmiQuery, queryTask) && queryTask.IsCompleted)
            {
                _inFlightWmiQuery = null;
            }
        }
    }
}

/// <summary>
/// Trailing parameters default to null, so callers without connection data can omit them.
/// MapWmiSnapshot then gives a null NetworkName and IsPhysicalUp false.
/// </summary>
internal sealed record WmiNetworkAdapterSnapshot(
    string Name,
    string MacAddress,
    bool IsUp,
    bool IsWakeCapable,
    int? AdapterTypeId,
    string? Manufacturer,
    string? PnpDeviceId,
    string? NetConnectionId = null,
    int? NetConnectionStatus = null);

/// <summary>
/// Description and InterfaceId are optional. Null values simply never match name tokens.
/// </summary>
internal sealed record NetworkInterfaceSnapshot(
    string Name,
    string MacAddress,
    bool IsUp,
    NetworkInterfaceType InterfaceType,
    string? Description = null,
    string? InterfaceId = null);
