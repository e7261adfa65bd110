/*
 * Tests NicEnumeratorWindows with two fakes: a WMI reader that runs a supplied delegate and an
 * interface-list reader that counts its calls. The enumerator asks WMI first, under a timeout. Any
 * WMI answer is used as it is, even an empty one. Only a timeout makes it fall back to the
 * interface list, from which just the Ethernet and Wi-Fi entries survive. The last test also shows
 * that a query still hanging from an earlier call is not started again.
 */
using System.Net.NetworkInformation;
using TorraZo.App.Platform.Windows;
using TorraZo.Core.Network;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Platform;

public sealed class NicEnumeratorWindowsTests
{
    [Fact]
    public void Wmi_adapters_are_classified_normalized_and_keep_wake_capability()
    {
        // One snapshot for each expected kind, in the same order as the assertion. Type id 9 must
        // come out as WiFi, and a null type id with an unmatched name as Unknown.
        var wmi = new FakeWmiReader(() =>
        [
            Wmi("Intel(R) Ethernet Connection I219-V", 0, wake: true, mac: "00-1a-2b-3c-4d-5e"),
            Wmi("Intel(R) Wireless-AC 9560", 9),
            Wmi("Hyper-V Virtual Ethernet Adapter", 0),
            Wmi("TAP-Windows Adapter V9", 0),
            Wmi("Microsoft KM-TEST Loopback Adapter", 0),
            Wmi("Bluetooth Device (Personal Area Network)", 0),
            Wmi("Generic USB NIC", null),
        ]);

        // The interface reader is empty, so every adapter must come from WMI; a 10 s timeout never
        // fires against this instant delegate.
        var adapters = new NicEnumeratorWindows(wmi, new FakeInterfaceReader([]), TimeSpan.FromSeconds(10)).Enumerate();

        Assert.Equal(
            [AdapterKind.Ethernet, AdapterKind.WiFi, AdapterKind.Virtual, AdapterKind.Vpn, AdapterKind.Loopback, AdapterKind.Bluetooth, AdapterKind.Unknown],
            adapters.Select(a => a.Kind));
        // Only the first snapshot passes wake: true, so the flag has to be carried through per
        // adapter.
        Assert.Equal([true, false, false, false, false, false, false], adapters.Select(a => a.IsWakeCapable));
        // The lower-case, dash-separated "00-1a-2b-3c-4d-5e" comes back upper-case and
        // colon-separated.
        Assert.Equal("00:1A:2B:3C:4D:5E", adapters[0].MacAddress);
        Assert.True(adapters[0].IsPhysicalUp);
        // The alias comes from NetConnectionId, which the Wmi helper sets to "Ethernet" only when
        // the type id is 0.
        Assert.Equal("Ethernet", adapters[0].Alias);
    }

    [Fact]
    public void An_empty_wmi_answer_is_final_and_the_interface_list_is_not_read()
    {
        var interfaces = new FakeInterfaceReader([Nic("Ethernet", NetworkInterfaceType.Ethernet, "Realtek PCIe GbE")]);

        // WMI answers at once with an empty list, which counts as a real answer and not as a
        // failure.
        var adapters = new NicEnumeratorWindows(new FakeWmiReader(() => []), interfaces, TimeSpan.FromSeconds(10)).Enumerate();

        Assert.Empty(adapters);
        // No call on the interface reader proves that an empty WMI answer triggers no fallback.
        Assert.Equal(0, interfaces.Calls);
    }

    [Fact]
    public void A_wmi_timeout_falls_back_to_the_filtered_interface_list_and_a_hung_query_is_not_started_twice()
    {
        // The gate keeps the query blocked for up to 30 s, far past the 100 ms timeout, so
        // Enumerate has to give up on WMI.
        using var gate = new ManualResetEventSlim();
        var wmi = new FakeWmiReader(() =>
        {
            gate.Wait(TimeSpan.FromSeconds(30));
            return [];
        });
        var interfaces = new FakeInterfaceReader(
        [
            Nic("Ethernet", NetworkInterfaceType.Ethernet, "Realtek PCIe GbE Family Controller"),
            Nic("Wi-Fi", NetworkInterfaceType.Wireless80211, "Intel(R) Wi-Fi 6 AX201"),
            Nic("vEthernet (WSL)", NetworkInterfaceType.Ethernet, "Hyper-V Virtual Ethernet Adapter"),
            Nic("Loopback Pseudo-Interface 1", NetworkInterfaceType.Loopback, "Software Loopback Interface 1"),
            Nic("Bluetooth Network Connection", NetworkInterfaceType.Ethernet, "Bluetooth Device (Personal Area Network)"),
            Nic("Corp VPN", NetworkInterfaceType.Ppp, "WAN Miniport (PPTP)"),
        ]);
        var logger = new RecordingLogger();
        var enumerator = new NicEnumeratorWindows(wmi, interfaces, TimeSpan.FromMilliseconds(100), logger);

        try
        {
            var first = enumerator.Enumerate();
            // The second call comes while the first query is still blocked on the gate.
            var second = enumerator.Enumerate();

            // The Hyper-V, loopback, Bluetooth and PPP entries are dropped even though three of
            // them report the Ethernet type.
            Assert.Equal(["Ethernet", "Wi-Fi"], first.Select(a => a.Name));
            Assert.Equal([AdapterKind.Ethernet, AdapterKind.WiFi], first.Select(a => a.Kind));
            // The interface snapshots have no wake field, so fallback adapters report false.
            Assert.All(first, a => Assert.False(a.IsWakeCapable));
            Assert.Equal(first, second);
            // A single query proves the hung one was not started again by the second Enumerate.
            Assert.Equal(1, wmi.Calls);
            // Two calls produce only one failure log entry.
            Assert.Single(logger.Entries, e => e.Message == "nic_enumerator_wmi_query_failed");
        }
        finally
        {
            // Releasing the gate lets the blocked query return, so no thread outlives the test for
            // 30 s.
            gate.Set();
        }
    }

    /// <summary>
    /// Each snapshot is up, in status 2, with PnpDeviceId "PCI\" plus the name. NetConnectionId is
    /// set only for type id 0.
    /// </summary>
    private static WmiNetworkAdapterSnapshot Wmi(string name, int? typeId, bool wake = false, string mac = "AA:BB:CC:DD:EE:01") =>
        new(name, mac, IsUp: true, IsWakeCapable: wake, typeId, Manufacturer: null, PnpDeviceId: "PCI\\" + name,
            NetConnectionId: typeId == 0 ? "Ethernet" : null, NetConnectionStatus: 2);

    /// <summary>
    /// The MAC ends with the name's length mod 10; for example, "Wi-Fi" (5 characters) gives
    /// "AABBCCDDEE05". InterfaceId is the name in braces.
    /// </summary>
    private static NetworkInterfaceSnapshot Nic(string name, NetworkInterfaceType type, string description) =>
        new(name, "AABBCCDDEE0" + name.Length % 10, IsUp: true, type, description, InterfaceId: "{" + name + "}");

    private sealed class FakeWmiReader(Func<IReadOnlyList<WmiNetworkAdapterSnapshot>> query) : IWmiNetworkAdapterReader
    {
        private int _calls;

        /// <summary>
        /// The count is read with Volatile because Query can still be blocked, or running, on
        /// another thread while the test reads it.
        /// </summary>
        public int Calls => Volatile.Read(ref _calls);

        public IReadOnlyList<WmiNetworkAdapterSnapshot> Query()
        {
            // Interlocked keeps the count exact whichever thread calls Query.
            Interlocked.Increment(ref _calls);
            return query();
        }
    }

    private sealed class FakeInterfaceReader(IReadOnlyList<NetworkInterfaceSnapshot> snapshots) : INetworkInterfaceSnapshotReader
    {
        /// <summary>
        /// A plain counter; the interface reader is only called from the test thread in these
        /// tests.
        /// </summary>
        public int Calls { get; private set; }

        public IReadOnlyList<NetworkInterfaceSnapshot> GetAll()
        {
            Calls++;
            return snapshots;
        }
    }
}
