/*
 * Provides the test doubles shared across the suite. Each stands in for one seam of the agent and
 * records what was asked of it, so tests can assert on it afterwards. The HTTP handler and UDP
 * sink capture traffic instead of reaching the network, while the clock, credential store and
 * logger keep their state in memory. The adapter, network-change and diagnostics fakes return or
 * raise whatever a test sets. FakeRuntimeClient and FakeShell stand in for the runtime and for the
 * host's UI and platform services, letting a test raise events and read back calls in order.
 * Several fakes use concurrent collections or locks so they can be used from more than one thread.
 */
using System.Collections.Concurrent;
using System.Net;
using TorraZo.App.Diagnostic;
using TorraZo.App.Host;
using TorraZo.App.Settings;
using TorraZo.App.Setup;
using TorraZo.App.Tray;
using TorraZo.App.Updater;
using TorraZo.Core.Credentials;
using TorraZo.Core.Logging;
using TorraZo.Core.Network;
using TorraZo.Core.Runtime;
using TorraZo.Core.Runtime.Events;
using TorraZo.Core.Time;

namespace TorraZo.Tests.Fakes;

/// <summary>Answers each HTTP request through <see cref="Respond"/> and keeps the requests (with their bodies).</summary>
public sealed class FakeHttpHandler(Func<HttpRequestMessage, string?, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Bodies are captured as strings at send time, so tests can assert on them after the call
    /// returns. The body is null when the request had no content.
    /// </summary>
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = new();

    /// <summary>
    /// Respond is settable so a test can swap the responder after construction, as the unauthorised
    /// and server-error tests do.
    /// </summary>
    public Func<HttpRequestMessage, string?, HttpResponseMessage> Respond { get; set; } = respond;

    /// <summary>
    /// Builds a response whose body is the given JSON, encoded as UTF-8 with an application/json
    /// content type. The status may be any code, including errors.
    /// </summary>
    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        // The lock serialises adds from concurrent sends, because List<T> does not support
        // concurrent writers.
        lock (Requests)
        {
            Requests.Add((request, body));
        }

        // The responder runs only after the request is recorded, so a request whose responder
        // throws is still counted.
        return Respond(request, body);
    }
}

/// <summary>Keeps the secrets in memory; setting <see cref="FailingKey"/> throws, as a failing store does.</summary>
public sealed class InMemoryCredentialStore : ICredentialStore
{
    /// <summary>
    /// Values is public so tests can assert the store is empty after a rollback.
    /// </summary>
    public ConcurrentDictionary<string, string> Values { get; } = new();

    public string? FailingKey { get; set; }

    /// <summary>
    /// A missing key yields null rather than throwing.
    /// </summary>
    public string? Get(string key) => Values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// The throw sits in the assigned value, which is evaluated before the indexer writes. A
    /// failing key therefore throws before anything is stored, and its entry stays absent.
    /// </summary>
    public void Set(string key, string value) => Values[key] = key == FailingKey ? throw new IOException("store failed") : value;

    /// <summary>
    /// Removing a key that is not present does nothing.
    /// </summary>
    public void Remove(string key) => Values.TryRemove(key, out _);
}

/// <summary>
/// Time stands still unless a test moves it; Delay advances it at once, except that a delay of <see cref="ParkFrom"/> or
/// longer (the wait for the next periodic run) sets <see cref="Parked"/> and lasts until cancelled.
/// </summary>
public sealed class TestClock(DateTimeOffset? start = null) : IClock
{
    /// <summary>
    /// UtcNow defaults to a fixed UTC start instant, so time-stamped output such as quarantine file
    /// names is predictable.
    /// </summary>
    public DateTimeOffset UtcNow { get; set; } = start ?? new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Every requested delay is recorded in order, including one that goes on to park.
    /// </summary>
    public ConcurrentQueue<TimeSpan> Delays { get; } = new();

    public TimeSpan? ParkFrom { get; init; }

    /// <summary>
    /// RunContinuationsAsynchronously keeps a test awaiting Parked from resuming inline on the
    /// thread that is about to park.
    /// </summary>
    public TaskCompletionSource Parked { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public async Task Delay(TimeSpan duration, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Delays.Enqueue(duration);
        // With ParkFrom null, the lifted comparison is false, so no delay ever parks. With
        // ParkFrom at 60 seconds, for example, a 5 second delay advances time at once while a 60
        // second delay parks.
        if (duration >= ParkFrom)
        {
            Parked.TrySetResult();
            // This waits until the token is cancelled, which surfaces as TaskCanceledException, so
            // a parked delay never advances UtcNow.
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }

        // Locking on Delays serialises the read-modify-write of UtcNow when several delays
        // complete concurrently.
        lock (Delays)
        {
            UtcNow += duration;
        }

        // Yielding makes each delay resume asynchronously, so a loop around Delay cannot run to
        // completion synchronously on the caller's stack.
        await Task.Yield();
    }
}

/// <summary>
/// Records each log call with its level and payload. Has matches on exact message text only.
/// </summary>
public sealed class RecordingLogger : ILogger
{
    public ConcurrentQueue<(LogLevel Level, string Message, object? Payload)> Entries { get; } = new();

    public void Log(LogLevel level, string message, object? payload = null) => Entries.Enqueue((level, message, payload));

    public bool Has(string message) => Entries.Any(e => e.Message == message);
}

/// <summary>Records every packet instead of sending it, so no test reaches a broadcast address; fails each send when told to.</summary>
public sealed class RecordingUdpSink : IUdpBroadcastSink
{
    /// <summary>
    /// Each entry holds the payload array as passed, together with the endpoint it was addressed
    /// to.
    /// </summary>
    public ConcurrentQueue<(byte[] Payload, IPEndPoint Endpoint)> Sent { get; } = new();

    public bool Fails { get; set; }

    public Task SendAsync(byte[] payload, IPEndPoint endpoint, CancellationToken cancellationToken)
    {
        Sent.Enqueue((payload, endpoint));
        // When Fails is set, the packet is still recorded before the faulted task is returned, so
        // tests can count attempted sends.
        return Fails ? Task.FromException(new InvalidOperationException("network down")) : Task.CompletedTask;
    }
}

/// <summary>Enumerates <see cref="Current"/>, which a test may replace; <see cref="Enumerated"/> is released on each call.</summary>
public sealed class FakeAdapters(params NetworkAdapter[] adapters) : INetworkAdapterEnumerator
{
    public IReadOnlyList<NetworkAdapter> Current { get; set; } = adapters;

    /// <summary>
    /// The semaphore starts at zero and each Enumerate call adds one, so a test can await it to
    /// learn that an enumeration has happened.
    /// </summary>
    public SemaphoreSlim Enumerated { get; } = new(0);

    public IReadOnlyList<NetworkAdapter> Enumerate()
    {
        // Current is copied before the release, so a test woken by the semaphore that then
        // replaces Current does not change the list already returned.
        var snapshot = Current.ToArray();
        Enumerated.Release();
        return snapshot;
    }
}

/// <summary>
/// Start and Dispose do nothing. A test calls Raise to fire NetworkChanged synchronously on its own
/// thread.
/// </summary>
public sealed class FakeNetworkChangeNotifier : INetworkChangeNotifier
{
    public event EventHandler? NetworkChanged;

    public void Start()
    {
    }

    public void Dispose()
    {
    }

    public void Raise() => NetworkChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Every check is healthy unless set otherwise; a fix makes its check healthy.</summary>
internal sealed class FakeDiagnostics : IDiagnosticService
{
    public Dictionary<DiagnosticCheckId, DiagnosticCheckStatus> Status { get; } = new();
    public List<(string, string)> Evaluated { get; } = new();
    public List<DiagnosticCheckId> Fixed { get; } = new();

    public Task<IReadOnlyList<DiagnosticCheckResult>> EvaluateAsync(string adapterDescription, string adapterAlias, CancellationToken cancellationToken = default)
    {
        Evaluated.Add((adapterDescription, adapterAlias));
        // Returns one result per DiagnosticCheckId value, in enum order, and records the adapter
        // description and alias on each call.
        return Task.FromResult<IReadOnlyList<DiagnosticCheckResult>>(Enum.GetValues<DiagnosticCheckId>().Select(Result).ToArray());
    }

    public Task<DiagnosticCheckResult> TryFixAsync(DiagnosticCheckId checkId, string adapterDescription, string adapterAlias, CancellationToken cancellationToken = default)
    {
        Fixed.Add(checkId);
        // Each TryFixAsync call is recorded and then marks its check healthy, so later evaluations
        // report that check as healthy too.
        Status[checkId] = DiagnosticCheckStatus.Healthy;
        return Task.FromResult(Result(checkId));
    }

    private DiagnosticCheckResult Result(DiagnosticCheckId id)
    {
        var status = Status.GetValueOrDefault(id, DiagnosticCheckStatus.Healthy);
        // The result's text is the status name. Its final argument is true for every status other
        // than Healthy.
        return new DiagnosticCheckResult(id, id.ToString(), status, status.ToString(), status != DiagnosticCheckStatus.Healthy);
    }
}

/// <summary>
/// Runs UI work at once on the caller's thread. The Func&lt;Task&gt; overload returns the action's
/// own task, so callers await its completion.
/// </summary>
internal sealed class InlineDispatcher : IUiDispatcher
{
    public Task InvokeAsync(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    public Task InvokeAsync(Func<Task> action) => action();
}

/// <summary>The agent runtime as AgentHost sees it: a test sets its state and raises its events; start and stop go to <see cref="Calls"/>.</summary>
internal sealed class FakeRuntimeClient(List<string>? calls = null) : IAgentRuntimeClient
{
    /// <summary>
    /// One combined delegate per event argument type, keyed by that type, backs all ten explicitly
    /// implemented events.
    /// </summary>
    private readonly Dictionary<Type, Delegate?> _handlers = new();

    /// <summary>
    /// Each event's add and remove go to On, keyed by its argument type, so Raise&lt;T&gt; can find
    /// the handlers from the type alone.
    /// </summary>
    event EventHandler<StateChangedEvent> IAgentRuntimeClient.StateChanged { add => On(value, true); remove => On(value, false); }
    event EventHandler<BillingSnapshotChangedEvent> IAgentRuntimeClient.BillingSnapshotChanged { add => On(value, true); remove => On(value, false); }
    event EventHandler<ConnectedEvent> IAgentRuntimeClient.Connected { add => On(value, true); remove => On(value, false); }
    event EventHandler<DisconnectedEvent> IAgentRuntimeClient.Disconnected { add => On(value, true); remove => On(value, false); }
    event EventHandler<AuthRevokedEvent> IAgentRuntimeClient.AuthRevoked { add => On(value, true); remove => On(value, false); }
    event EventHandler<AdapterMissingEvent> IAgentRuntimeClient.AdapterMissing { add => On(value, true); remove => On(value, false); }
    event EventHandler<NicHealthNoticeEvent> IAgentRuntimeClient.NicHealthNotice { add => On(value, true); remove => On(value, false); }
    event EventHandler<ShutdownRequestedEvent> IAgentRuntimeClient.ShutdownRequested { add => On(value, true); remove => On(value, false); }
    event EventHandler<SubscriptionExpiredEvent> IAgentRuntimeClient.SubscriptionExpired { add => On(value, true); remove => On(value, false); }
    event EventHandler<BillingPushReceivedEvent> IAgentRuntimeClient.BillingPushReceived { add => On(value, true); remove => On(value, false); }

    /// <summary>
    /// When a list is passed in, Calls uses it, so the caller keeps a reference to the same ordered
    /// log.
    /// </summary>
    public List<string> Calls { get; } = calls ?? new();
    public bool FailStart { get; set; }
    public AgentState CurrentState { get; set; } = AgentState.Connected;
    public BillingSnapshotChangedEvent? CurrentBillingSnapshot { get; set; }

    /// <summary>Moves to <paramref name="to"/> and raises StateChanged.</summary>
    public void Raise(AgentState to)
    {
        var from = CurrentState;
        CurrentState = to;
        Raise(new StateChangedEvent(from, to));
    }

    /// <summary>
    /// Handlers are looked up by the type argument T, so the argument's static type must match the
    /// event's argument type. A billing snapshot also updates CurrentBillingSnapshot before
    /// handlers run.
    /// </summary>
    public void Raise<T>(T e)
    {
        if (e is BillingSnapshotChangedEvent billing)
        {
            CurrentBillingSnapshot = billing;
        }

        (_handlers.GetValueOrDefault(typeof(T)) as EventHandler<T>)?.Invoke(this, e);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Calls.Add("runtime.start");
        // When FailStart is set, the call is still recorded, and then a faulted task carrying an
        // IOException is returned.
        return FailStart ? Task.FromException(new IOException("socket")) : Task.CompletedTask;
    }

    public Task StopAsync()
    {
        Calls.Add("runtime.stop");
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private void On<T>(EventHandler<T> handler, bool add)
    {
        var current = _handlers.GetValueOrDefault(typeof(T));
        // Delegate.Combine with a null current returns the handler itself. Delegate.Remove of the
        // last handler returns null, leaving an entry that Raise treats as having no subscribers.
        _handlers[typeof(T)] = add ? Delegate.Combine(current, handler) : Delegate.Remove(current, handler);
    }
}

/// <summary>
/// AgentHost's other seams: keeps the tray's look, and records in <see cref="Calls"/> what the host asked of setup, the
/// settings window, the dialog, the shell, autostart, the update service and the app's lifetime.
/// </summary>
internal sealed class FakeShell : ITrayIcon, ISetupFlowLauncher, ISettingsWindowService, IAccountDeletedDialogService,
    IExternalActions, IDiagnosticsExporter, IAutostartRegistration, IAutoUpdateService, IAppLifetime
{
    /// <summary>
    /// Tracks whether autostart is registered. RegisterAsync sets it from AutostartTakes,
    /// RemoveAsync clears it, and GetStateAsync reports it.
    /// </summary>
    private bool _registered;

    public event EventHandler<UpdateSnapshot>? StatusChanged;

    public List<string> Calls { get; } = new();
    public bool Visible { get; private set; }
    public TrayVisualState? Look { get; private set; }
    public string? Tooltip { get; private set; }
    public Func<Task>? Click { get; private set; }
    public TrayMenuActions? Menu { get; private set; }
    public List<(string Title, TrayBalloonKind Kind)> Balloons { get; } = new();
    public List<(Func<Task> Completed, Func<Task>? Abandoned)> Launches { get; } = new();
    public SettingsWindowRequest? Request { get; private set; }
    public TaskCompletionSource DialogClosed { get; } = new();
    /// <summary>
    /// Defaults to an uploaded result; a test replaces it to drive other export outcomes.
    /// </summary>
    public DiagnosticsExportResult Export { get; set; } = new(DiagnosticsExportStatus.Uploaded);
    public bool AutostartTakes { get; set; }
    public bool WarnWhenDisabledOnStartup => false;
    public bool IsEnabled => true;
    public UpdateSnapshot Current { get; private set; } = UpdateSnapshot.Idle;

    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    public void Dispose() => Visible = false;
    public void SetClickAction(Func<Task> onClick) => Click = onClick;
    public void SetMenuActions(TrayMenuActions actions) => Menu = actions;
    /// <summary>
    /// Only the latest look and tooltip pair is kept.
    /// </summary>
    public void SetVisualState(TrayVisualState state, string tooltip) => (Look, Tooltip) = (state, tooltip);
    public void ShowBalloon(string title, string message, TrayBalloonKind kind) => Balloons.Add((title, kind));

    /// <summary>
    /// The completion and abandonment callbacks are stored, not called, so a test decides when, and
    /// whether, setup finishes.
    /// </summary>
    public Task LaunchAsync(SetupLaunchMode mode, Func<Task> onCompleted, Func<Task>? onAbandoned = null)
    {
        Calls.Add("setup:" + mode);
        Launches.Add((onCompleted, onAbandoned));
        return Task.CompletedTask;
    }

    void ISettingsWindowService.Show(SettingsWindowRequest request)
    {
        Calls.Add("settings");
        Request = request;
    }

    Task IAccountDeletedDialogService.ShowAsync()
    {
        Calls.Add("dialog");
        // Returns DialogClosed's task, so the dialog counts as open until a test completes that
        // source.
        return DialogClosed.Task;
    }

    public void OpenUrl(string url) => Calls.Add("url:" + url);
    public void OpenFile(string path) => Calls.Add("file:" + path);
    public void Exit() => Calls.Add("exit");

    public Task<DiagnosticsExportResult> ExportAsync(IProgress<DiagnosticsPhase>? progress = null, CancellationToken cancellationToken = default)
    {
        // Reports only the Uploading phase before returning Export.
        progress?.Report(DiagnosticsPhase.Uploading);
        return Task.FromResult(Export);
    }

    public Task<StartupTaskRegistrationState> GetStateAsync() =>
        Task.FromResult(_registered ? StartupTaskRegistrationState.Enabled : StartupTaskRegistrationState.Disabled);

    public Task RegisterAsync(string executablePath)
    {
        Calls.Add("autostart");
        // Every registration call is recorded, but it only takes effect when AutostartTakes is
        // true.
        _registered = AutostartTakes;
        return Task.CompletedTask;
    }

    public Task RemoveAsync()
    {
        _registered = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Current is assigned while the event argument is evaluated, before Invoke, so a handler
    /// reading Current sees the new snapshot.
    /// </summary>
    public void Raise(UpdateSnapshot snapshot) => StatusChanged?.Invoke(this, Current = snapshot);

    /// <summary>
    /// Starting and checking do nothing, so update status changes only through Raise.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task CheckOnceAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task InstallAvailableUpdateAsync(CancellationToken cancellationToken)
    {
        Calls.Add("install");
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>Tests that switch the process UI culture, which every text read depends on, run here, alone.</summary>
[CollectionDefinition(nameof(UiCultureCollection), DisableParallelization = true)]
public sealed class UiCultureCollection;
