/*
 * Builds a WPF window for a UI test scenario named in the command-line arguments, so one screen
 * can be shown with fixed data. Settings scenarios feed a SettingsWindow with a stub runtime, a
 * stub update service, an inline dispatcher, a discarding logger and callbacks that finish at
 * once. Setup scenarios are handed to UiTestSetupScenario, and the remaining names create their
 * windows directly. The stubs never raise their events, so each window shows only the state it was
 * built with.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using TorraZo.App.Diagnostic;
using TorraZo.App.Host;
using TorraZo.App.Platform.Windows;
using TorraZo.App.Settings;
using TorraZo.App.Tray;
using TorraZo.App.Updater;
using TorraZo.Core.Api;
using TorraZo.Core.Logging;
using TorraZo.Core.Runtime;
using TorraZo.Core.Runtime.Events;

namespace TorraZo.App.UiTesting;

internal static class UiTestWindowFactory
{
    /// <summary>
    /// Returns false with a null window when the arguments carry no scenario or the name matches no
    /// case; on true the window is never null.
    /// </summary>
    public static bool TryCreate(IReadOnlyList<string> args, [NotNullWhen(true)] out Window? window)
    {
        if (!TryParseScenario(args, out var scenario))
        {
            window = null;
            return false;
        }

        // Names are matched exactly and case-sensitively. Each settings case overrides only the
        // arguments it names, so "settings-paused" keeps the Connected state and the Idle update
        // snapshot while adding a paused-device billing snapshot.
        // "settings-auto-update-off-update-available" builds the same window as
        // "settings-with-update-available", because auto-update is already off by default.
        // "settings-store-channel" turns auto-update on and self-update off, so the stub update
        // service also reports IsEnabled as false.
        window = scenario switch
        {
            "settings" => BuildSettingsWindow(),
            "settings-with-update-available" => BuildSettingsWindow(
                updateSnapshot: UpdateSnapshot.UpdateAvailable(
                    "1.0.1",
                    "TorraZo-1.0.1.msi",
                    new Uri("https://releases.example/v1.0.1/TorraZo-1.0.1.msi"),
                    new string('a', 64))),
            "settings-disconnected" => BuildSettingsWindow(runtimeState: AgentState.Offline),
            "settings-paused" => BuildSettingsWindow(
                billingSnapshot: new BillingSnapshotChangedEvent(
                    DevicePaused: true,
                    BillingNeedsAttention: false,
                    SubscriptionStatus: "canceled",
                    CanUseRelay: false)),
            "settings-free-plan" => BuildSettingsWindow(
                runtimeState: AgentState.Connected,
                billingSnapshot: new BillingSnapshotChangedEvent(
                    DevicePaused: false,
                    BillingNeedsAttention: false,
                    SubscriptionStatus: "canceled",
                    CanUseRelay: false)),
            "settings-auto-update-off-update-available" => BuildSettingsWindow(
                updateSnapshot: UpdateSnapshot.UpdateAvailable(
                    "1.0.1",
                    "TorraZo-1.0.1.msi",
                    new Uri("https://releases.example/v1.0.1/TorraZo-1.0.1.msi"),
                    new string('a', 64))),
            "settings-store-channel" => BuildSettingsWindow(
                updateSnapshot: UpdateSnapshot.UpdateAvailable(
                    "1.0.1",
                    "TorraZo-1.0.1.msi",
                    new Uri("https://releases.example/v1.0.1/TorraZo-1.0.1.msi"),
                    new string('a', 64)),
                isAutoUpdateEnabled: true,
                isSelfUpdateEnabled: false),
            "settings-relay-election" => BuildSettingsWindow(
                billingSnapshot: new BillingSnapshotChangedEvent(
                    DevicePaused: false,
                    BillingNeedsAttention: false,
                    SubscriptionStatus: "active",
                    CanUseRelay: true),
                isRelayEnabled: true),
            "settings-installing" => BuildSettingsWindow(
                updateSnapshot: new UpdateSnapshot(
                    UpdateAvailability.Installing,
                    "Update_Downloading",
                    new UpdateInfo(
                        "1.0.1",
                        "TorraZo-1.0.1.msi",
                        new Uri("https://releases.example/v1.0.1/TorraZo-1.0.1.msi"),
                        new string('a', 64)),
                    new UpdateProgress(UpdatePhase.Downloading, 0.6))),
            "setup-happy" => BuildSetupWindow(UiTestSetupScenario.HappyPath),
            "setup-invalid-activation" => BuildSetupWindow(UiTestSetupScenario.InvalidActivation),
            "setup-register-preview" => BuildSetupWindow(UiTestSetupScenario.RegisterPreview),
            "setup-diagnostics-failing" => BuildSetupWindow(UiTestSetupScenario.DiagnosticsFailing),
            "setup-real-adapters" => BuildSetupWindow(UiTestSetupScenario.RealAdapters),
            "setup-adapter-manual-mac" => BuildSetupWindow(UiTestSetupScenario.AdapterManualMacEntry),
            "setup-adapter-manual-mac-invalid" => BuildSetupWindow(UiTestSetupScenario.AdapterManualMacEntry),
            "account-deleted" => BuildAccountDeletedWindow(),
            "render-error" => new RenderErrorWindow(),
            "tray-right-click-menu" => BuildTrayRightClickMenuWindow(),
            _ => null,
        };
        // The default arm yields null for an unknown name, and that null becomes a false result
        // here.
        return window is not null;
    }

    /// <summary>
    /// Reads the value of the --ui-test-scenario option through UiTestScreenshot.TryParseValue.
    /// Because it is internal, other code in the assembly can check for a scenario without building
    /// a window.
    /// </summary>
    internal static bool TryParseScenario(IReadOnlyList<string> args, [NotNullWhen(true)] out string? scenario) =>
        UiTestScreenshot.TryParseValue(args, "--ui-test-scenario", out scenario);

    /// <summary>
    /// The defaults give a connected agent, no pending update, auto-update off, self-update
    /// download on, relay not elected and no billing snapshot.
    /// </summary>
    private static Window BuildSettingsWindow(
        AgentState runtimeState = AgentState.Connected,
        UpdateSnapshot? updateSnapshot = null,
        bool isAutoUpdateEnabled = false,
        bool isSelfUpdateEnabled = true,
        bool isRelayEnabled = false,
        BillingSnapshotChangedEvent? billingSnapshot = null)
    {
        // The runtime stub only reports the state and billing snapshot given here; a null billing
        // snapshot stays null.
        var runtime = new StubAgentRuntimeClient(
            state: runtimeState,
            billingSnapshot: billingSnapshot);
        // The service's IsEnabled follows isSelfUpdateEnabled, the same flag that is passed as
        // IsSelfUpdateEnabled.
        var autoUpdate = new StubAutoUpdateService(
            initial: updateSnapshot ?? UpdateSnapshot.Idle,
            isEnabled: isSelfUpdateEnabled);
        // Posted UI work runs immediately on the calling thread instead of being queued.
        var uiDispatcher = new InlineDispatcher();
        // Discards every log call, like UiTestNullLogger.
        var logger = new NullLogger();
        // Every callback completes at once. Autostart echoes the requested value as if applied,
        // and export reports Uploaded. The fixed name, version, MAC and email keep the displayed
        // text stable between runs.
        var request = new SettingsWindowRequest(
            Runtime: runtime,
            UpdateService: autoUpdate,
            Dispatcher: uiDispatcher,
            Logger: logger,
            GetDeviceName: () => "Test PC",
            VersionText: "Version 0.43.0",
            IsAutostartEnabled: true,
            IsAutoUpdateEnabled: isAutoUpdateEnabled,
            IsSelfUpdateEnabled: isSelfUpdateEnabled,
            IsRelayEnabled: isRelayEnabled,
            InstallUpdateAsync: () => Task.CompletedTask,
            ViewLogs: () => { },
            ManageSubscription: () => { },
            ViewConfigs: () => { },
            SetAutostartEnabledAsync: enabled => Task.FromResult(enabled),
            SetAutoUpdateEnabled: _ => { },
            SetRelayElectionAsync: elected =>
            {
                // Electing uses 1 of a limit of 2 and withdrawing reports no use. The reconnect
                // always succeeds, so the toggle never shows a failure.
                var used = elected ? (int?)1 : null;
                return Task.FromResult(new TorraZo.App.Settings.RelayElectionOutcome(
                    new RelayElectionResponse(elected, used, Limit: 2),
                    ReconnectHealthy: true));
            },
            RerunSetupAsync: () => Task.CompletedTask,
            SendDiagnosticsAsync: _ => Task.FromResult(TorraZo.App.Diagnostic.DiagnosticsExportStatus.Uploaded),
            QuitAsync: () => Task.CompletedTask,
            GetAdapterMac: static () => "84:7B:57:11:22:33",
            GetAccountEmail: () => "test.user@mail.example");

        // Every dependency in the request is a stub, a fixed value or a callback defined in this
        // method.
        return new SettingsWindow(request);
    }

    /// <summary>
    /// Building the window and its test services is left to the scenario object.
    /// </summary>
    private static Window BuildSetupWindow(UiTestSetupScenario scenario)
        => scenario.CreateWindow();

    private static Window BuildAccountDeletedWindow() => new AccountDeletedWindow();

    private static Window BuildTrayRightClickMenuWindow() => new TrayRightClickMenuTestWindow();

    /// <summary>
    /// Fixed runtime whose state and billing snapshot never change after construction. None of its
    /// ten events is ever raised, and start, stop and dispose all finish at once.
    /// </summary>
    private sealed class StubAgentRuntimeClient : IAgentRuntimeClient
    {
        private AgentState _state;
        private BillingSnapshotChangedEvent? _billingSnapshot;

        public StubAgentRuntimeClient(
            AgentState state = AgentState.Connected,
            BillingSnapshotChangedEvent? billingSnapshot = null)
        {
            _state = state;
            _billingSnapshot = billingSnapshot;
        }

        public AgentState CurrentState => _state;

        public BillingSnapshotChangedEvent? CurrentBillingSnapshot => _billingSnapshot;

        public event EventHandler<StateChangedEvent>? StateChanged;
        public event EventHandler<BillingSnapshotChangedEvent>? BillingSnapshotChanged;
        public event EventHandler<ConnectedEvent>? Connected;
        public event EventHandler<DisconnectedEvent>? Disconnected;
        public event EventHandler<AuthRevokedEvent>? AuthRevoked;
        public event EventHandler<AdapterMissingEvent>? AdapterMissing;
        public event EventHandler<NicHealthNoticeEvent>? NicHealthNotice;
        public event EventHandler<ShutdownRequestedEvent>? ShutdownRequested;
        public event EventHandler<SubscriptionExpiredEvent>? SubscriptionExpired;
        public event EventHandler<BillingPushReceivedEvent>? BillingPushReceived;

        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync() => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Reports one fixed snapshot: Current and IsEnabled are set once, StatusChanged is never
    /// raised, and checking, installing and disposing do nothing. A null initial value falls back
    /// to Idle, though BuildSettingsWindow already substitutes Idle itself.
    /// </summary>
    private sealed class StubAutoUpdateService : IAutoUpdateService
    {
        public StubAutoUpdateService(UpdateSnapshot? initial = null, bool isEnabled = true)
        {
            IsEnabled = isEnabled;
            Current = initial ?? UpdateSnapshot.Idle;
        }

        public bool IsEnabled { get; }

        public UpdateSnapshot Current { get; }

        public event EventHandler<UpdateSnapshot>? StatusChanged;

        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task CheckOnceAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task InstallAvailableUpdateAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Runs work at once on the calling thread. The Action overload completes only after the action
    /// returns, and an exception from that action is thrown straight to the caller instead of being
    /// stored in the task. The Func&lt;Task&gt; overload returns the action's own task.
    /// </summary>
    private sealed class InlineDispatcher : IUiDispatcher
    {
        public Task InvokeAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        public Task InvokeAsync(Func<Task> action) => action();
    }

    /// <summary>
    /// Drops every message and payload.
    /// </summary>
    private sealed class NullLogger : ILogger
    {
        public void Log(LogLevel level, string message, object? payload = null)
        {
        }
    }
}
