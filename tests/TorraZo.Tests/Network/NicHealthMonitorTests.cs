/*
 * Drives NicHealthMonitor over fake adapters, a fake network-change notifier and a fake HTTP
 * backend. A check compares the configured adapter, by id and MAC, with the enumerated ones. A new
 * MAC on the same id, or a failover to another adapter, is saved to ConfigStore, pushed to the
 * wake-target endpoint and raised as a NicHealthNotice. Losing the adapter with nothing usable
 * only raises a notice. Notices go into an unbounded channel so tests can await them, and
 * DesiredAdapterVersion moves from 3 to the backend's state_version 4 only when a push is
 * acknowledged.
 */
using System.Net;
using System.Threading.Channels;
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Network;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Network;

public sealed class NicHealthMonitorTests : IAsyncLifetime
{
    private const string EthId = @"PCI\VEN_1\ETH1";
    private const string EthMac = "AA-AA-AA-AA-AA-01";

    /// <summary>
    /// A unique directory per test instance keeps config files apart.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "nic-health-" + Guid.NewGuid().ToString("N"));
    private readonly ConfigStore _store;
    private readonly FakeAdapters _adapters = new();
    private readonly FakeNetworkChangeNotifier _notifier = new();
    /// <summary>
    /// By default every push is acknowledged with state_version 4; some tests replace Respond.
    /// </summary>
    private readonly FakeHttpHandler _http = new((_, _) => FakeHttpHandler.Json(HttpStatusCode.OK,
        """{"device_id":"dev-1","mac_address":"x","state_version":4}"""));
    private readonly Channel<NicHealthNotice> _notices = Channel.CreateUnbounded<NicHealthNotice>();
    private readonly NicHealthMonitor _monitor;

    public NicHealthMonitorTests()
    {
        Directory.CreateDirectory(_dir);
        _store = new ConfigStore(Path.Combine(_dir, "config.json"), new TestClock());
        // DesiredAdapterVersion 3 becomes expected_state_version in the push body, and an
        // acknowledgement replaces it with 4.
        _store.Save(AgentConfig.Default with
        {
            DeviceId = "dev-1",
            SetupComplete = true,
            SelectedAdapterMac = EthMac,
            SelectedAdapterId = EthId,
            DesiredAdapterVersion = 3,
        });
        var api = new ApiClient(new HttpClient(_http) { BaseAddress = new Uri("https://api.test/") });
        // The one-minute poll parks: checks come from Start and the notifier only.
        _monitor = new NicHealthMonitor(_adapters, new WakeTargetPushClient(api, () => "tok"),
            new ConfigStoreWakeTargetGateway(_store), new TestClock { ParkFrom = TimeSpan.FromMinutes(1) }, new RecordingLogger(), _notifier);
        // TryWrite always succeeds on an unbounded channel, so no notice is dropped even before a
        // test reads.
        _monitor.NoticeRaised += (_, n) => _notices.Writer.TryWrite(n);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _monitor.StopAsync();
        Directory.Delete(_dir, recursive: true);
    }

    private static NetworkAdapter Adapter(string id, string mac, AdapterKind kind = AdapterKind.Ethernet, bool up = true, bool wake = true) =>
        new(Name: id.Split('\\')[^1], MacAddress: mac, IsUp: up, IsWakeCapable: wake, Kind: kind, InterfaceId: id);

    /// <summary>
    /// The ten-second bound turns a missing notice into a timeout failure instead of a hang.
    /// </summary>
    private Task<NicHealthNotice> NextNotice() => _notices.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>Starts with the configured adapter present, then replaces the adapters and signals a network change.</summary>
    private async Task StartThenChange(params NetworkAdapter[] next)
    {
        _adapters.Current = [Adapter(EthId, EthMac)];
        _monitor.Start();
        // Waits until Start has enumerated the original adapter, so the replaced list is seen by a
        // second check and not by the first.
        await _adapters.Enumerated.WaitAsync(TimeSpan.FromSeconds(10));
        _adapters.Current = next;
        _notifier.Raise();
    }

    [Fact]
    public async Task Rotated_mac_is_persisted_pushed_and_notified()
    {
        // Same id with a new MAC, present from the first check, is treated as a MAC rotation.
        _adapters.Current = [Adapter(EthId, "AA-AA-AA-AA-AA-02")];
        _monitor.Start();

        var notice = await NextNotice();

        Assert.Equal(new NicHealthNotice(NicHealthNoticeKind.MacAutoUpdated, "ETH1", AdapterKind.Ethernet), notice);
        var config = _store.Load();
        // The id is kept, while the MAC and the version 4 from the acknowledgement are saved.
        Assert.Equal(("AA-AA-AA-AA-AA-02", EthId, (int?)4), (config.SelectedAdapterMac, config.SelectedAdapterId, config.DesiredAdapterVersion));
        var (request, body) = Assert.Single(_http.Requests);
        Assert.Equal("/device/dev-1/wake-target", request.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer tok", request.Headers.Authorization!.ToString());
        // The body carries the new MAC, the stable id, reason "mac_rotation", and
        // expected_state_version 3 read from config before the acknowledgement.
        Assert.Equal("""{"mac_address":"AA-AA-AA-AA-AA-02","adapter_stable_id":"PCI\\VEN_1\\ETH1","reason":"mac_rotation","expected_state_version":3}""", body);
    }

    [Fact]
    public async Task Failover_picks_the_up_wake_capable_adapter_of_the_same_kind()
    {
        // Only ETH3 qualifies: the original is down, WIFI is another kind, and ETH2 cannot wake.
        // The notice names "ETH3" because Adapter takes the name from the id's last backslash
        // segment.
        await StartThenChange(
            Adapter(EthId, EthMac, up: false),
            Adapter("WIFI", "CC-CC-CC-CC-CC-01", AdapterKind.WiFi),
            Adapter("ETH2", "BB-BB-BB-BB-BB-01", wake: false),
            Adapter("ETH3", "BB-BB-BB-BB-BB-02"));

        var notice = await NextNotice();

        Assert.Equal(new NicHealthNotice(NicHealthNoticeKind.Failover, "ETH3", AdapterKind.Ethernet), notice);
        var config = _store.Load();
        Assert.Equal(("BB-BB-BB-BB-BB-02", "ETH3", (int?)4), (config.SelectedAdapterMac, config.SelectedAdapterId, config.DesiredAdapterVersion));
        Assert.Contains("\"reason\":\"failover\"", Assert.Single(_http.Requests).Body);
    }

    /// <summary>
    /// Rows: when pinned, the notice is LinkDown even though ETH3 is eligible; when unpinned with
    /// only WiFi up, it is DegradedNoCandidate. In both cases the config is unchanged and nothing
    /// is pushed.
    /// </summary>
    [Theory]
    [InlineData(true, NicHealthNoticeKind.LinkDown)]
    [InlineData(false, NicHealthNoticeKind.DegradedNoCandidate)]
    public async Task Lost_adapter_with_no_usable_candidate_keeps_the_config(bool pinned, NicHealthNoticeKind expected)
    {
        _store.Update(c => c with { UserPinned = pinned });
        var before = _store.Load();
        // Pinned: an eligible Ethernet candidate stands by and is not taken. Unpinned: only another kind is up.
        await StartThenChange(pinned
            ? Adapter("ETH3", "BB-BB-BB-BB-BB-02")
            : Adapter("WIFI", "CC-CC-CC-CC-CC-01", AdapterKind.WiFi));

        var notice = await NextNotice();

        // The notice names the lost adapter, ETH1, not any candidate.
        Assert.Equal(new NicHealthNotice(expected, "ETH1", AdapterKind.Ethernet), notice);
        Assert.Equal(before, _store.Load());
        Assert.Empty(_http.Requests);
    }

    [Fact]
    public async Task Network_change_checks_again_after_backfilling_the_legacy_mac()
    {
        // A legacy config with no adapter id must have EthId written in, and the network-change
        // check must still report the new MAC on that id.
        _store.Update(c => c with { SelectedAdapterId = null });

        await StartThenChange(Adapter(EthId, "AA-AA-AA-AA-AA-02"));

        Assert.Equal(NicHealthNoticeKind.MacAutoUpdated, (await NextNotice()).Kind);
        Assert.Equal(EthId, _store.Load().SelectedAdapterId);
    }

    [Fact]
    public async Task Push_that_did_not_reach_the_service_is_retried_on_the_next_check()
    {
        // The first push gets 503. The notice is still raised, but the version stays at 3 because
        // nothing was acknowledged.
        var ok = _http.Respond;
        _http.Respond = (_, _) => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        _adapters.Current = [Adapter(EthId, "AA-AA-AA-AA-AA-02")];
        _monitor.Start();
        await NextNotice();
        Assert.Equal(3, _store.Load().DesiredAdapterVersion);

        _http.Respond = ok;
        _notifier.Raise();

        // Polls up to 200 times at 50 ms each, about ten seconds, for the notifier-triggered retry
        // to be acknowledged.
        for (var i = 0; i < 200 && _store.Load().DesiredAdapterVersion != 4; i++)
        {
            await Task.Delay(50);
        }

        Assert.Equal(4, _store.Load().DesiredAdapterVersion);
        // Two requests: the failed push and its retry.
        Assert.Equal(2, _http.Requests.Count);
    }

    /// <summary>
    /// Rows: 200 is acked with version 4; 502 is a pending retry with detail "ApiException"; 409 is
    /// rejected as stale_state_version; a missing token is rejected without any request.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "tok", WakeTargetPushStatus.Acked, null)]
    [InlineData(HttpStatusCode.BadGateway, "tok", WakeTargetPushStatus.PendingRetry, "ApiException")]
    [InlineData(HttpStatusCode.Conflict, "tok", WakeTargetPushStatus.Rejected, "stale_state_version")]
    [InlineData(HttpStatusCode.OK, null, WakeTargetPushStatus.Rejected, "no_session")]
    public async Task Push_client_maps_the_answer(HttpStatusCode status, string? token, WakeTargetPushStatus expected, string? detail)
    {
        _http.Respond = (_, _) => FakeHttpHandler.Json(status, """{"device_id":"dev-1","mac_address":"x","state_version":4}""");
        var client = new WakeTargetPushClient(new ApiClient(new HttpClient(_http) { BaseAddress = new Uri("https://api.test/") }), () => token);

        var result = await client.PushAsync(new WakeTargetPush("dev-1", EthMac, EthId, WakeTargetReason.Failover));

        // The result carries a version only when the push was acked.
        Assert.Equal(new WakeTargetPushResult(expected, expected == WakeTargetPushStatus.Acked ? 4 : null, detail), result);
        Assert.Equal(token is null ? 0 : 1, _http.Requests.Count);
    }

    [Fact]
    public async Task Push_client_reports_a_transport_failure_as_pending_retry()
    {
        _http.Respond = (_, _) => throw new HttpRequestException("refused");
        var client = new WakeTargetPushClient(new ApiClient(new HttpClient(_http) { BaseAddress = new Uri("https://api.test/") }), () => "tok");

        var result = await client.PushAsync(new WakeTargetPush("dev-1", EthMac, EthId, WakeTargetReason.MacRotation));

        Assert.Equal(WakeTargetPushStatus.PendingRetry, result.Status);
    }
}
