using System.Globalization;
using TorraZo.App.Host;
using TorraZo.App.Localization;
using TorraZo.App.Settings;
using TorraZo.App.Setup;
using TorraZo.App.Tray;
using TorraZo.App.Updater;
using TorraZo.Core.Configuration;
using TorraZo.Core.Network;
using TorraZo.Core.Runtime;
using TorraZo.Core.Runtime.Events;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Host;

public sealed class AgentHostTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("torrazo-host-").FullName;
    private readonly Shell _shell = new();
    private readonly Tray _tray = new();
    private readonly Runtime _runtime;
    private readonly InMemoryCredentialStore _credentials = new();
    private readonly ConfigStore _config;
    private readonly AgentHost _host;

    public AgentHostTests()
    {
        var clock = new TestClock();
        var logger = new RecordingLogger();
        _runtime = new Runtime(_shell.Calls);
        _config = new ConfigStore(Path.Combine(_dir, "agent-config.json"), clock);
        var resetter = new AgentStateResetter(
            _credentials, _config, new JsonSetupProgressStore(Path.Combine(_dir, "setup.json"), clock), logger);
        _host = new AgentHost(_runtime, _tray, _shell, _shell, _shell, resetter, _config, _shell, null!, _shell, _shell,
            new InlineDispatcher(), _shell, logger, "1.0.0");
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    [Theory]
    [InlineData(AgentState.NotConfigured, nameof(TrayVisualState.Red), "Tray_Tooltip_SetupNeeded", "setup:Activate")]
    [InlineData(AgentState.AdapterMissing, nameof(TrayVisualState.Grey), "Tray_Tooltip_NotConnected", "settings")]
    [InlineData(AgentState.Connecting, nameof(TrayVisualState.AmberPulse), "Tray_Tooltip_Connecting", "settings")]
    [InlineData(AgentState.Reconnecting, nameof(TrayVisualState.GreyPulse), "Tray_Tooltip_Reconnecting", "settings")]
    public async Task Each_runtime_state_gives_its_tray_look_and_click_action(
        AgentState state, string look, string tooltipKey, string clickCall)
    {
        await _host.StartAsync(CancellationToken.None);

        _runtime.Raise(state);
        await _tray.Click!();

        Assert.True(_tray.Visible);
        Assert.Equal((Enum.Parse<TrayVisualState>(look), Tip(tooltipKey)), (_tray.Look, _tray.Tooltip));
        Assert.Contains(clickCall, _shell.Calls);
    }

    [Fact]
    public async Task Connected_shows_green_with_the_device_name()
    {
        _config.Save(Armed() with { DeviceName = "Office PC" });
        await _host.StartAsync(CancellationToken.None);

        _runtime.Connected?.Invoke(_runtime, new ConnectedEvent());

        Assert.Equal(TrayVisualState.Green, _tray.Look);
        Assert.Equal(
            Strings.Get("Tray_Tooltip_Prefix") + string.Format(CultureInfo.CurrentCulture, Strings.Get("Tray_Tooltip_ConnectedNamed"), "Office PC"),
            _tray.Tooltip);
    }

    [Fact]
    public async Task Revocation_billing_and_notice_events_give_their_look_click_and_balloon()
    {
        await _host.StartAsync(CancellationToken.None);

        _runtime.AuthRevoked?.Invoke(_runtime, new AuthRevokedEvent(RevokeReason.SessionExpired));
        Assert.Equal((TrayVisualState.Red, Tip("Tray_Tooltip_SignInAgain")), (_tray.Look, _tray.Tooltip));
        _runtime.AuthRevoked?.Invoke(_runtime, new AuthRevokedEvent(RevokeReason.DeviceRemoved));
        Assert.Equal((TrayVisualState.Amber, Tip("Tray_Tooltip_DeviceRemoved")), (_tray.Look, _tray.Tooltip));
        await _tray.Click!();
        Assert.Contains("setup:Activate", _shell.Calls);

        _runtime.BillingPushReceived?.Invoke(_runtime, new BillingPushReceivedEvent(BillingPushKind.Suspended, "paused"));
        Assert.Equal((TrayVisualState.Amber, Tip("Tray_Tooltip_BillingSuspended")), (_tray.Look, _tray.Tooltip));
        _runtime.SubscriptionExpired?.Invoke(_runtime, new SubscriptionExpiredEvent("canceled"));
        Assert.Equal((TrayVisualState.Amber, Tip("Tray_Tooltip_SubscriptionAttention")), (_tray.Look, _tray.Tooltip));
        await _tray.Click!();
        Assert.Contains("url:" + AppLinks.Dashboard, _shell.Calls);

        _runtime.NicHealthNotice?.Invoke(_runtime, new NicHealthNoticeEvent(new NicHealthNotice(NicHealthNoticeKind.DegradedNoCandidate)));
        Assert.Equal(Strings.Get("Balloon_WakeDegraded_Title"), Assert.Single(_tray.Balloons));
    }

    [Fact]
    public async Task Adapter_missing_keeps_the_recovery_look_until_recovery_setup_restarts_the_runtime()
    {
        await _host.StartAsync(CancellationToken.None);

        _runtime.AdapterMissing?.Invoke(_runtime, new AdapterMissingEvent());
        _runtime.Raise(AgentState.AdapterMissing);
        Assert.Equal((TrayVisualState.Amber, Tip("Tray_Tooltip_AdapterCheck")), (_tray.Look, _tray.Tooltip));

        await _tray.Click!();
        await _shell.Launches.Single().Completed();

        Assert.Equal(["runtime.start", "runtime.stop", "setup:AdapterRecovery", "runtime.start"], _shell.Calls);
    }

    [Fact]
    public async Task Account_deleted_resets_state_shows_the_dialog_once_and_exits_when_it_closes()
    {
        Arm();
        await _host.StartAsync(CancellationToken.None);

        _runtime.AuthRevoked?.Invoke(_runtime, new AuthRevokedEvent(RevokeReason.AccountDeleted));
        _runtime.AuthRevoked?.Invoke(_runtime, new AuthRevokedEvent(RevokeReason.AccountDeleted));

        Assert.Empty(_credentials.Values);
        Assert.False(_config.Load().SetupComplete);
        Assert.False(_tray.Visible);
        Assert.Equal(["runtime.start", "dialog"], _shell.Calls);

        _shell.DialogClosed.SetResult();

        Assert.Equal(["runtime.start", "dialog", "runtime.stop", "exit"], _shell.Calls);
    }

    [Fact]
    public async Task Quit_stops_the_runtime_and_exits()
    {
        await _host.StartAsync(CancellationToken.None);

        await _tray.Menu!.QuitAsync();

        Assert.Equal(["runtime.start", "runtime.stop", "exit"], _shell.Calls);
    }

    [Fact]
    public async Task An_abandoned_fresh_setup_restores_tokens_and_config_and_restarts()
    {
        Arm();
        await _host.StartAsync(CancellationToken.None);
        _runtime.Raise(AgentState.NotConfigured);

        await _tray.Click!();
        await _tray.Click!();
        Assert.Empty(_credentials.Values);
        Assert.False(_config.Load().SetupComplete);

        await _shell.Launches.Single().Abandoned!();

        Assert.Equal(("s", "d"), (_credentials.Get("session_token"), _credentials.Get("device_token")));
        Assert.Equal(Armed(), _config.Load());
        Assert.Equal(["runtime.start", "runtime.stop", "setup:Activate", "runtime.start"], _shell.Calls);
    }

    private static string Tip(string key) => Strings.Get("Tray_Tooltip_Prefix") + Strings.Get(key);

    private static AgentConfig Armed() =>
        AgentConfig.Default with { DeviceId = "dev-1", SelectedAdapterMac = "AA:BB:CC:DD:EE:FF", SetupComplete = true };

    private void Arm()
    {
        _credentials.Set("session_token", "s");
        _credentials.Set("device_token", "d");
        _config.Save(Armed());
    }

    private sealed class InlineDispatcher : IUiDispatcher
    {
        public Task InvokeAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        public Task InvokeAsync(Func<Task> action) => action();
    }

    private sealed class Tray : ITrayIcon
    {
        public bool Visible { get; private set; }
        public TrayVisualState? Look { get; private set; }
        public string? Tooltip { get; private set; }
        public Func<Task>? Click { get; private set; }
        public TrayMenuActions? Menu { get; private set; }
        public List<string> Balloons { get; } = new();

        public void Show() => Visible = true;
        public void Hide() => Visible = false;
        public void SetClickAction(Func<Task> onClick) => Click = onClick;
        public void SetMenuActions(TrayMenuActions actions) => Menu = actions;
        public void SetVisualState(TrayVisualState state, string tooltip) => (Look, Tooltip) = (state, tooltip);
        public void ShowBalloon(string title, string message, TrayBalloonKind kind) => Balloons.Add(title);
        public void Dispose() => Visible = false;
    }

    private sealed class Runtime(List<string> calls) : IAgentRuntimeClient
    {
        public AgentState CurrentState { get; private set; } = AgentState.Connecting;
        public BillingSnapshotChangedEvent? CurrentBillingSnapshot => null;

        public event EventHandler<StateChangedEvent>? StateChanged;
        event EventHandler<BillingSnapshotChangedEvent> IAgentRuntimeClient.BillingSnapshotChanged { add { } remove { } }
        public EventHandler<ConnectedEvent>? Connected;
        event EventHandler<DisconnectedEvent> IAgentRuntimeClient.Disconnected { add { } remove { } }
        public EventHandler<AuthRevokedEvent>? AuthRevoked;
        public EventHandler<AdapterMissingEvent>? AdapterMissing;
        public EventHandler<NicHealthNoticeEvent>? NicHealthNotice;
        event EventHandler<ShutdownRequestedEvent> IAgentRuntimeClient.ShutdownRequested { add { } remove { } }
        public EventHandler<SubscriptionExpiredEvent>? SubscriptionExpired;
        public EventHandler<BillingPushReceivedEvent>? BillingPushReceived;

        event EventHandler<ConnectedEvent> IAgentRuntimeClient.Connected { add => Connected += value; remove => Connected -= value; }
        event EventHandler<AuthRevokedEvent> IAgentRuntimeClient.AuthRevoked { add => AuthRevoked += value; remove => AuthRevoked -= value; }
        event EventHandler<AdapterMissingEvent> IAgentRuntimeClient.AdapterMissing { add => AdapterMissing += value; remove => AdapterMissing -= value; }
        event EventHandler<NicHealthNoticeEvent> IAgentRuntimeClient.NicHealthNotice { add => NicHealthNotice += value; remove => NicHealthNotice -= value; }
        event EventHandler<SubscriptionExpiredEvent> IAgentRuntimeClient.SubscriptionExpired { add => SubscriptionExpired += value; remove => SubscriptionExpired -= value; }
        event EventHandler<BillingPushReceivedEvent> IAgentRuntimeClient.BillingPushReceived { add => BillingPushReceived += value; remove => BillingPushReceived -= value; }

        public void Raise(AgentState to)
        {
            var from = CurrentState;
            CurrentState = to;
            StateChanged?.Invoke(this, new StateChangedEvent(from, to));
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            calls.Add("runtime.start");
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            calls.Add("runtime.stop");
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>Every other seam AgentHost talks to, recording what it was asked to do.</summary>
    private sealed class Shell : ISetupFlowLauncher, ISettingsWindowService, IAccountDeletedDialogService, IExternalActions,
        IAutostartRegistration, IAutoUpdateService, IAppLifetime
    {
        public List<string> Calls { get; } = new();
        public List<(Func<Task> Completed, Func<Task>? Abandoned)> Launches { get; } = new();
        public TaskCompletionSource DialogClosed { get; } = new();

        public Task LaunchAsync(SetupLaunchMode mode, Func<Task> onCompleted, Func<Task>? onAbandoned = null)
        {
            Calls.Add("setup:" + mode);
            Launches.Add((onCompleted, onAbandoned));
            return Task.CompletedTask;
        }

        public void Show(SettingsWindowRequest request) => Calls.Add("settings");

        public Task ShowAsync()
        {
            Calls.Add("dialog");
            return DialogClosed.Task;
        }

        public void OpenUrl(string url) => Calls.Add("url:" + url);
        public void OpenFile(string path) => Calls.Add("file:" + path);
        public void Exit() => Calls.Add("exit");

        public bool WarnWhenDisabledOnStartup => false;
        public Task<StartupTaskRegistrationState> GetStateAsync() => Task.FromResult(StartupTaskRegistrationState.Enabled);
        public Task RegisterAsync(string executablePath) => Task.CompletedTask;
        public Task RemoveAsync() => Task.CompletedTask;

        event EventHandler<UpdateSnapshot> IAutoUpdateService.StatusChanged { add { } remove { } }
        public bool IsEnabled => false;
        public UpdateSnapshot Current => UpdateSnapshot.Idle;
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task CheckOnceAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task InstallAvailableUpdateAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        ValueTask IAsyncDisposable.DisposeAsync() => ValueTask.CompletedTask;
    }
}
