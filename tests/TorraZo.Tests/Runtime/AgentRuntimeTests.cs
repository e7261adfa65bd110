/*
 * Runs AgentRuntime end to end against in-memory fakes: a scripted WebSocket server, an HTTP
 * handler for billing, a recording UDP sink, a test clock, and a real ConfigStore and
 * PersistentReplayCache in a per-instance temp directory. Start wires the runtime, sends every
 * event into one queue and runs StartAsync to completion. Until polls for a condition, because the
 * runtime reacts on its own tasks. Tests inject frames with Push on the newest socket, and Drop
 * makes that socket's receive fail. xUnit builds a new instance per test, so this state is fresh
 * for each test but survives a runtime restart within one test.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Channels;
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Diagnostics;
using TorraZo.Core.IO;
using TorraZo.Core.Network;
using TorraZo.Core.Networking;
using TorraZo.Core.Power;
using TorraZo.Core.Runtime;
using TorraZo.Core.Runtime.Events;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Runtime;

public sealed class AgentRuntimeTests : IDisposable
{
    /// <summary>
    /// The same MAC is the saved selected adapter, the only fake adapter and the wake target, so
    /// adapter lookup succeeds by default.
    /// </summary>
    private const string Mac = "AA:BB:CC:DD:EE:FF";
    private const string ActiveBilling = """{"subscription_status":"active","plan":"pro","current_period_end":null}""";

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "tz-runtime-" + Guid.NewGuid().ToString("N"));
    private readonly InMemoryCredentialStore _creds = new();
    private readonly RecordingUdpSink _udp = new();
    private readonly RecordingLogger _log = new();
    private readonly TestClock _clock = new() { ParkFrom = TimeSpan.FromMinutes(1) };
    private readonly Server _server = new();
    /// <summary>
    /// Every HTTP request is answered 200 with ActiveBilling until a test swaps Respond.
    /// </summary>
    private readonly FakeHttpHandler _http = new((_, _) => FakeHttpHandler.Json(HttpStatusCode.OK, ActiveBilling));
    private readonly BackendOutcomeRingBuffer _outcomes = new();
    private readonly ShutdownRecorder _shutdown = new();
    private readonly ConcurrentQueue<object> _events = new();
    private readonly ConfigStore _config;
    /// <summary>
    /// A single wake-capable Ethernet adapter whose MAC matches the config, so startup finds its
    /// selected adapter.
    /// </summary>
    private readonly FakeAdapters _adapters = new(new NetworkAdapter("Ethernet", Mac, IsUp: true, IsWakeCapable: true, AdapterKind.Ethernet));

    public AgentRuntimeTests()
    {
        Directory.CreateDirectory(_dir);
        _config = new ConfigStore(Path.Combine(_dir, "config.json"), _clock);
        _config.Save(new AgentConfig("http://127.0.0.1:5000/base", "dev-1", "PC", Mac, SetupComplete: true));
        _creds.Set("device_token", "tok-1");
        // Tests remove device_token to simulate missing credentials; session_token is the Bearer
        // value for billing calls.
        _creds.Set("session_token", "sess-1");
    }

    /// <summary>
    /// The recursive delete also removes the config.json and replay.json files written by the
    /// runtime.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Connect_sends_device_headers_reaches_connected_and_stop_goes_offline()
    {
        var runtime = Start();
        await Until(() => runtime.CurrentState == AgentState.Connected);

        var socket = Assert.Single(_server.Transports);
        Assert.Equal("ws://127.0.0.1:5000/base/agent/ws", socket.Uri!.ToString());
        Assert.Equal("tok-1", socket.Headers!["X-Device-Token"]);
        Assert.Equal("dev-1", socket.Headers["X-Device-Id"]);
        // Configured is raised first, so the handlers attached in Start catch the whole sequence
        // up to Connected.
        Assert.Equal(
            [AgentState.Configured, AgentState.Connecting, AgentState.Connected],
            Events<StateChangedEvent>().Select(e => e.To));
        Assert.Single(Events<ConnectedEvent>());
        Assert.Contains(_outcomes.Snapshot(), o => o.Kind == BackendOutcomeKind.WebSocketConnect && o.Success);

        await runtime.StopAsync();
        Assert.Equal(AgentState.Offline, runtime.CurrentState);
        // StopAsync must dispose the socket, not only change state.
        Assert.True(socket.Disposed);
    }

    [Fact]
    public async Task Wake_sends_the_magic_packet_to_both_destinations_and_acks()
    {
        var runtime = await StartConnected();
        _server.Last.Push(Wake("c1"));
        // The ack frame is the signal that the wake was handled, so the UDP sends are already
        // recorded when this wait ends.
        await Until(() => _server.Sent.Contains("""{"type":"ack","command_id":"c1"}"""));

        // One packet goes to the command's target_broadcast_ip and one to the limited broadcast,
        // both on port 9. Sorting makes the assertion independent of send order.
        Assert.Equal(
            ["192.168.1.255:9", "255.255.255.255:9"],
            _udp.Sent.Select(s => s.Endpoint.ToString()).Order());
        Assert.All(_udp.Sent, s => Assert.Equal(MagicPacket.Build(Mac), s.Payload));
        await runtime.DisposeAsync();
    }

    [Fact]
    public async Task A_repeated_command_id_wakes_once_also_after_a_restart()
    {
        var runtime = await StartConnected();
        _server.Last.Push(Wake("c1"));
        _server.Last.Push(Wake("c1"));
        // The second c1 in the same session is dropped and logged.
        await Until(() => _log.Has("relay_wake_duplicate_ignored"));
        await runtime.DisposeAsync();

        // The new runtime reads replay.json from the same directory, so it still knows c1 after
        // the restart.
        runtime = await StartConnected();
        _server.Last.Push(Wake("c1"));
        await Until(() => _log.Entries.Count(e => e.Message == "relay_wake_duplicate_ignored") == 2);
        await runtime.DisposeAsync();

        // Two sends are the two destinations of the single accepted wake. The single ack shows
        // duplicates are not acknowledged.
        Assert.Equal(2, _udp.Sent.Count);
        Assert.Single(_server.Sent);
    }

    [Fact]
    public async Task Shutdown_runs_the_executor_whose_ack_reaches_the_socket()
    {
        var runtime = await StartConnected();
        _server.Last.Push("""{"type":"control:shutdown","command_id":"c2","reason":"remote"}""");
        await Until(() => _server.Sent.Contains("""{"type":"ack","command_id":"c2"}"""));

        Assert.Equal(["remote"], _shutdown.Reasons);
        Assert.Equal(new ShutdownRequestedEvent("c2", "remote"), Assert.Single(Events<ShutdownRequestedEvent>()));
        // After a shutdown whose ack succeeds, the flag stays set.
        Assert.True(runtime.IsShutdownInFlight);
        await runtime.DisposeAsync();
    }

    [Fact]
    public async Task A_failed_shutdown_clears_the_in_flight_flag_and_lets_the_command_through_again()
    {
        // With Fail set, the recorder throws before it acks, so no ack frame is sent.
        _shutdown.Fail = true;
        var runtime = await StartConnected();
        _server.Last.Push("""{"type":"control:shutdown","command_id":"c3"}""");
        _server.Last.Push("""{"type":"control:shutdown","command_id":"c3"}""");
        // Both pushes reach the executor: the failure clears the in-flight flag, and the repeated
        // c3 is not treated as a duplicate.
        await Until(() => _shutdown.Reasons.Count == 2);
        await Until(() => _log.Entries.Count(e => e.Message == "relay_shutdown_failed") == 2);

        Assert.False(runtime.IsShutdownInFlight);
        await runtime.DisposeAsync();
    }

    [Theory]
    [InlineData("session_expired", RevokeReason.SessionExpired, false)]
    [InlineData("device_removed", RevokeReason.DeviceRemoved, false)]
    [InlineData("account_deleted", RevokeReason.AccountDeleted, true)]
    public async Task Each_revoke_reason_raises_the_matching_AuthRevoked_and_stops_reconnecting(
        string wireReason, RevokeReason reason, bool accountDeleted)
    {
        var runtime = await StartConnected();
        // A $$ raw string uses {{ }} for holes, so single braces stay literal JSON.
        _server.Last.Push($$"""{"type":"revoke","reason":"{{wireReason}}"}""");
        await Until(() => Events<AuthRevokedEvent>().Any());

        var revoked = Assert.Single(Events<AuthRevokedEvent>());
        // Only account_deleted sets AccountDeleted.
        Assert.Equal((reason, accountDeleted), (revoked.Reason, revoked.AccountDeleted));
        await runtime.StopAsync();
        Assert.Equal(AgentState.Revoked, runtime.CurrentState);
        // A single transport proves the runtime did not reconnect after the revoke.
        Assert.Single(_server.Transports);
    }

    [Fact]
    public async Task A_dropped_socket_raises_Disconnected_and_reconnects_after_a_backoff()
    {
        var runtime = await StartConnected();
        // Drop writes the null sentinel, which makes ReceiveAsync throw a WebSocketException.
        _server.Last.Drop();
        await Until(() => _server.Transports.Count == 2 && runtime.CurrentState == AgentState.Connected);

        Assert.Single(Events<DisconnectedEvent>());
        Assert.Contains(Events<StateChangedEvent>(), e => e.To == AgentState.Reconnecting);
        // The test clock records requested delays, and the first reconnect waits 1 s.
        Assert.Contains(TimeSpan.FromSeconds(1), _clock.Delays);
        await runtime.DisposeAsync();
    }

    [Fact]
    public async Task Missing_credentials_connect_nothing()
    {
        _creds.Remove("device_token");
        var runtime = Start();

        // The state is asserted right after Start, so the credential check must finish inside
        // StartAsync.
        Assert.Equal(AgentState.NotConfigured, runtime.CurrentState);
        await runtime.StopAsync();
        Assert.Empty(_server.Transports);
    }

    [Fact]
    public async Task A_missing_selected_adapter_raises_AdapterMissing_and_connects_nothing()
    {
        // The only adapter now has a different MAC, so the saved selection cannot be found by MAC.
        _adapters.Current = [_adapters.Current[0] with { MacAddress = "11:22:33:44:55:66" }];
        var runtime = Start();

        Assert.Equal(AgentState.AdapterMissing, runtime.CurrentState);
        Assert.Single(Events<AdapterMissingEvent>());
        await runtime.StopAsync();
        Assert.Empty(_server.Transports);
    }

    [Fact]
    public async Task A_MAC_changed_while_off_is_found_by_the_adapter_id_and_moved_to_by_the_NIC_health_monitor()
    {
        // The adapter keeps the saved id "{nic-a}" but has a new MAC. The run passes only if the
        // id match is used and the new MAC is written back to the config.
        _config.Save(_config.Load() with { SelectedAdapterId = "{nic-a}" });
        _adapters.Current = [_adapters.Current[0] with { MacAddress = "02:00:00:00:00:D1", InterfaceId = "{nic-a}" }];
        var runtime = Start();
        await Until(() => _config.Load().SelectedAdapterMac == "02:00:00:00:00:D1");

        Assert.NotEqual(AgentState.AdapterMissing, runtime.CurrentState);
        Assert.Empty(Events<AdapterMissingEvent>());
        await runtime.DisposeAsync();
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, AgentState.Revoked)]
    [InlineData(HttpStatusCode.Forbidden, AgentState.Revoked)]
    [InlineData(HttpStatusCode.PaymentRequired, AgentState.Offline)]
    public async Task A_rejected_upgrade_ends_the_session_without_retrying(HttpStatusCode status, AgentState ended)
    {
        // Every ConnectAsync now fails with an HttpRequestException carrying this status.
        _server.Reject = status;
        var runtime = Start();
        await Until(() => runtime.CurrentState == ended);
        await runtime.StopAsync();

        Assert.Single(_server.Transports);
        // 401 and 403 raise AuthRevoked with SessionExpired; 402 ends the session as Offline with
        // no revoke event.
        Assert.Equal(ended == AgentState.Revoked, Events<AuthRevokedEvent>().Any(e => e.Reason == RevokeReason.SessionExpired));
        // The outcome detail is the exception type and numeric status, for example
        // "HttpRequestException 402".
        Assert.Contains(_outcomes.Snapshot(), o => !o.Success && o.Detail == $"HttpRequestException {(int)status}");
    }

    [Fact]
    public async Task Billing_status_yields_the_snapshot_and_a_push_refreshes_it()
    {
        var runtime = await StartConnected();
        await Until(() => Events<BillingSnapshotChangedEvent>().Any());
        // The first snapshot comes from /billing/status answered with ActiveBilling.
        Assert.Equal(new BillingSnapshotChangedEvent(false, false, "active", false), runtime.CurrentBillingSnapshot);
        var request = _http.Requests.First(r => r.Request.RequestUri!.AbsolutePath == "/billing/status").Request;
        Assert.Equal("Bearer sess-1", request.Headers.Authorization!.ToString());
        // "1.2.3" is the version the Telemetry fake reports.
        Assert.Equal("1.2.3", request.Headers.GetValues("X-Agent-Version").Single());

        // Respond is swapped before the push, so the refetch the push triggers sees past_due with
        // the device paused.
        _http.Respond = (_, _) => FakeHttpHandler.Json(HttpStatusCode.OK,
            """{"subscription_status":"past_due","plan":"pro","current_period_end":null,"device":{"paused":true,"reason":"billing"},"can_use_relay":true}""");
        _server.Last.Push("""{"type":"billing","kind":"suspended","state":"past_due"}""");
        // SubscriptionExpired is awaited as the last visible effect of the push; the snapshot and
        // push assertions rely on it having fired.
        await Until(() => Events<SubscriptionExpiredEvent>().Any());

        Assert.Equal(new BillingPushReceivedEvent(BillingPushKind.Suspended, "past_due"), Assert.Single(Events<BillingPushReceivedEvent>()));
        Assert.Equal(new BillingSnapshotChangedEvent(true, true, "past_due", true), runtime.CurrentBillingSnapshot);
        Assert.Equal("past_due", Assert.Single(Events<SubscriptionExpiredEvent>()).SubscriptionStatus);
        await runtime.DisposeAsync();
    }

    private static string Wake(string id) =>
        $$"""{"type":"control:wake","command_id":"{{id}}","target_device_id":"d2","target_mac":"{{Mac}}","target_broadcast_ip":"192.168.1.255"}""";

    /// <summary>
    /// Returns the queued events of one type, in arrival order.
    /// </summary>
    private IEnumerable<T> Events<T>() => _events.OfType<T>();

    private async Task<AgentRuntime> StartConnected()
    {
        var runtime = Start();
        await Until(() => runtime.CurrentState == AgentState.Connected);
        return runtime;
    }

    private AgentRuntime Start()
    {
        // The base address has no /base, so billing paths are asserted as /billing/status; the
        // WebSocket URL comes from the config instead.
        var apiClient = new ApiClient(new HttpClient(_http) { BaseAddress = new Uri("http://127.0.0.1:5000") });
        var ws = new WebSocketClient(
            urlProvider: () => WebSocketUrlBuilder.Build(_config.Load().BackendUrl),
            transportFactory: _server.Create,
            clock: _clock,
            extraHeadersProvider: () => new Dictionary<string, string>
            {
                ["X-Device-Token"] = _creds.Get("device_token") ?? throw new NoCredentialsException("none"),
                ["X-Device-Id"] = _config.Load().DeviceId!,
            });
        var runtime = new AgentRuntime(
            apiClient: apiClient,
            wsClient: ws,
            credentialStore: _creds,
            networkAdapterEnumerator: _adapters,
            shutdownExecutor: _shutdown,
            configStore: _config,
            clock: _clock,
            logger: _log,
            runtimeOptions: null,
            telemetryProvider: new Telemetry(),
            backendOutcomes: _outcomes,
            nicHealthMonitor: new NicHealthMonitor(
                _adapters,
                new WakeTargetPushClient(apiClient, () => _creds.Get("session_token")),
                new ConfigStoreWakeTargetGateway(_config),
                _clock,
                _log,
                new FakeNetworkChangeNotifier()),
            wolEmitter: new UdpWolEmitter(_udp, _log),
            replayCache: new PersistentReplayCache(Path.Combine(_dir, "replay.json"), new RealFileSystem(), _clock, TimeSpan.FromHours(1), 100));
        // Handlers are attached before StartAsync, so the first state changes are recorded.
        runtime.StateChanged += (_, e) => _events.Enqueue(e);
        runtime.Connected += (_, e) => _events.Enqueue(e);
        runtime.Disconnected += (_, e) => _events.Enqueue(e);
        runtime.AuthRevoked += (_, e) => _events.Enqueue(e);
        runtime.AdapterMissing += (_, e) => _events.Enqueue(e);
        runtime.ShutdownRequested += (_, e) => _events.Enqueue(e);
        runtime.SubscriptionExpired += (_, e) => _events.Enqueue(e);
        runtime.BillingSnapshotChanged += (_, e) => _events.Enqueue(e);
        runtime.BillingPushReceived += (_, e) => _events.Enqueue(e);
        // StartAsync is awaited to completion, so NotConfigured and AdapterMissing are already set
        // when Start returns.
        runtime.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        return runtime;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 1000 times with a 5 ms delay, about 5 s at least, before the final check.
        for (var i = 0; i < 1000 && !condition(); i++)
        {
            await Task.Delay(5);
        }

        // The condition is checked one last time, so a timeout fails the test instead of passing
        // silently.
        Assert.True(condition());
    }

    private sealed class Server
    {
        public ConcurrentQueue<Socket> Transports { get; } = new();
        public ConcurrentQueue<string> Sent { get; } = new();
        public HttpStatusCode? Reject { get; set; }
        /// <summary>
        /// Last enumerates the queue, giving the socket of the newest connect attempt.
        /// </summary>
        public Socket Last => Transports.Last();

        /// <summary>
        /// Each connect attempt gets a new socket, so Transports.Count counts attempts.
        /// </summary>
        public IWebSocketTransport Create() => new Socket(this);
    }

    private sealed class Socket(Server server) : IWebSocketTransport
    {
        /// <summary>
        /// A null entry is the drop sentinel that ends the socket.
        /// </summary>
        private readonly Channel<string?> _inbound = Channel.CreateUnbounded<string?>();

        public Uri? Uri { get; private set; }
        public IReadOnlyDictionary<string, string>? Headers { get; private set; }
        public bool Disposed { get; private set; }

        public void Push(string message) => _inbound.Writer.TryWrite(message);

        public void Drop() => _inbound.Writer.TryWrite(null);

        public Task ConnectAsync(Uri uri, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken)
        {
            (Uri, Headers) = (uri, headers);
            server.Transports.Enqueue(this);
            return server.Reject is { } status
                ? Task.FromException(new HttpRequestException("rejected", null, status))
                : Task.CompletedTask;
        }

        public Task SendAsync(string message, CancellationToken cancellationToken)
        {
            server.Sent.Enqueue(message);
            return Task.CompletedTask;
        }

        /// <summary>
        /// A null read, the drop sentinel, becomes a WebSocketException, as a broken connection
        /// would.
        /// </summary>
        public async Task<string> ReceiveAsync(CancellationToken cancellationToken) =>
            await _inbound.Reader.ReadAsync(cancellationToken) ?? throw new WebSocketException("dropped");

        /// <summary>
        /// Dispose only sets a flag, which the tests inspect.
        /// </summary>
        public void Dispose() => Disposed = true;
    }

    private sealed class Telemetry : IAgentTelemetryProvider
    {
        public AgentTelemetry GetSnapshot() => new("1.2.3", string.Empty);
    }

    /// <summary>Acknowledges like the platform executor does before shutting down, or fails when told to.</summary>
    private sealed class ShutdownRecorder : IShutdownExecutor
    {
        public ConcurrentQueue<string> Reasons { get; } = new();
        public bool Fail { get; set; }

        /// <summary>
        /// The reason is recorded even when the call then throws. The ack receives the caller's
        /// token.
        /// </summary>
        public async Task ExecuteShutdown(string reason, Func<CancellationToken, Task> ack, CancellationToken cancellationToken = default)
        {
            Reasons.Enqueue(reason);
            if (Fail)
            {
                throw new InvalidOperationException("shutdown refused");
            }

            await ack(cancellationToken);
        }
    }
}
