/*
 * Connects the agent runtime and the update service to a tray icon. It subscribes to runtime,
 * update and culture events, and runs each reaction on the UI dispatcher. Each reaction sets the
 * tray's colour, tooltip and click action and stores them as a closure in
 * _reapplyTrayPresentation, so a culture change can re-run the latest closure with fresh strings.
 * The _adapterRecoveryRequired flag makes the adapter-check presentation win over state-based ones
 * until a later transition clears it. Setup flows stop the runtime, wipe stored state and call
 * StartAsync again on completion. An abandoned fresh setup restores a snapshot only when setup had
 * been complete before.
 */
using System.Globalization;
using TorraZo.App.Diagnostic;
using TorraZo.App.Localization;
using TorraZo.App.Settings;
using TorraZo.App.Tray;
using TorraZo.App.Updater;
using TorraZo.Core.Configuration;
using TorraZo.Core.Logging;
using TorraZo.Core.Runtime;
using TorraZo.Core.Runtime.Events;

namespace TorraZo.App.Host;

internal sealed class AgentHost : IAsyncDisposable
{
    private readonly IAgentRuntimeClient _runtime;
    private readonly ITrayIcon _tray;
    private readonly ISetupFlowLauncher _setupLauncher;
    private readonly ISettingsWindowService _settingsWindowService;
    private readonly IAccountDeletedDialogService _accountDeletedDialogService;
    private readonly IAgentStateResetter _stateResetter;
    private readonly ConfigStore _configStore;
    private readonly IExternalActions _externalActions;
    private readonly IDiagnosticsExporter _diagnosticsExporter;
    private readonly IAutostartRegistration _autostartRegistration;
    private readonly IAutoUpdateService _updateService;
    private readonly IUiDispatcher _dispatcher;
    private readonly IAppLifetime _appLifetime;
    private readonly ILogger _logger;
    private readonly string _versionText;
    private readonly IRelayElectionCoordinator _relayElectionCoordinator;
    /// <summary>
    /// Lets StartAsync run again after setup completion or an abandoned-setup restore without
    /// attaching every runtime and update handler a second time.
    /// </summary>
    private bool _eventsSubscribed;
    /// <summary>
    /// The autostart-disabled warning at startup is shown at most once per host, even though
    /// StartAsync can run several times.
    /// </summary>
    private bool _autostartBalloonShown;
    /// <summary>
    /// Account deletion is handled once: a repeated AuthRevoked with AccountDeleted does nothing.
    /// </summary>
    private bool _accountDeletedHandled;
    /// <summary>
    /// Set only by the AdapterMissing event. While it is true, ApplyCurrentPresentation shows the
    /// adapter-check presentation whatever state is passed. Connected, a state other than
    /// AdapterMissing, auth revocation, setup and quit clear it.
    /// </summary>
    private bool _adapterRecoveryRequired;
    /// <summary>
    /// Blocks a second fresh setup while one is open. It is cleared by CompleteFreshSetupAsync or
    /// RestoreAfterAbandonedSetupAsync.
    /// </summary>
    private bool _setupInFlight;
    /// <summary>
    /// The last tray presentation applied. Its tooltip text is fetched inside the closure, so
    /// OnCultureChanged can re-run it to relabel the tray in the new language.
    /// </summary>
    private Action? _reapplyTrayPresentation;
    /// <summary>
    /// Tracked apart from _eventsSubscribed so that DisposeAsync can detach from the static
    /// LocalizationManager event.
    /// </summary>
    private bool _cultureSubscribed;

    public AgentHost(
        IAgentRuntimeClient runtime,
        ITrayIcon tray,
        ISetupFlowLauncher setupLauncher,
        ISettingsWindowService settingsWindowService,
        IAccountDeletedDialogService accountDeletedDialogService,
        IAgentStateResetter stateResetter,
        ConfigStore configStore,
        IExternalActions externalActions,
        IDiagnosticsExporter diagnosticsExporter,
        IAutostartRegistration autostartRegistration,
        IAutoUpdateService updateService,
        IUiDispatcher dispatcher,
        IAppLifetime appLifetime,
        ILogger logger,
        string versionText,
        IRelayElectionCoordinator? relayElectionCoordinator = null)
    {
        _runtime = runtime;
        _tray = tray;
        _setupLauncher = setupLauncher;
        _settingsWindowService = settingsWindowService;
        _accountDeletedDialogService = accountDeletedDialogService;
        _stateResetter = stateResetter;
        _configStore = configStore;
        _externalActions = externalActions;
        _diagnosticsExporter = diagnosticsExporter;
        _autostartRegistration = autostartRegistration;
        _updateService = updateService;
        _dispatcher = dispatcher;
        _appLifetime = appLifetime;
        _logger = logger;
        _versionText = versionText;
        // Without a coordinator, the relay toggle in settings still gets a SetEnabledAsync
        // callback, from UnavailableRelayElectionCoordinator.
        _relayElectionCoordinator = relayElectionCoordinator ?? new UnavailableRelayElectionCoordinator();
    }

    /// <summary>
    /// Subscribes before anything starts, so events raised while the runtime starts are handled.
    /// The tray is shown and given the current state first. It is re-applied after the runtime has
    /// started, because the state may have moved on by then.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        EnsureSubscribed();
        await _dispatcher.InvokeAsync(() =>
        {
            _tray.Show();
            _tray.SetMenuActions(
                new TrayMenuActions(OpenSettingsAsync, QuitAsync));
            ApplyCurrentPresentation(_runtime.CurrentState);
        });

        // The warning needs three conditions: autostart is not enabled, the registration asks for
        // the warning, and it has not been shown yet. The flag is set before the await so a second
        // pass cannot show it again.
        if (!StartupTaskAutostartRegistration.IsEnabled(await _autostartRegistration.GetStateAsync()) &&
            _autostartRegistration.WarnWhenDisabledOnStartup &&
            !_autostartBalloonShown)
        {
            _autostartBalloonShown = true;
            await _dispatcher.InvokeAsync(() =>
            {
                _tray.ShowBalloon(
                    Strings.Get("Balloon_AutostartFailed_Title"),
                    Strings.Get("Balloon_AutostartFailed_Body"),
                    TrayBalloonKind.Warning);
            });
        }

        // The update service starts before the runtime, and both get the caller's token.
        await _updateService.StartAsync(cancellationToken);
        await _runtime.StartAsync(cancellationToken);
        // Goes through ApplyCurrentPresentation, so a pending adapter recovery still wins over the
        // state the runtime reached.
        await _dispatcher.InvokeAsync(() => ApplyCurrentPresentation(_runtime.CurrentState));
    }

    public async Task StopAsync()
    {
        await _runtime.StopAsync();
    }

    /// <summary>
    /// Detaches the culture handler from the static manager first, then stops the runtime before
    /// the tray, the updater and the runtime are disposed. The runtime and update handlers are not
    /// detached here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_cultureSubscribed)
        {
            LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
            _cultureSubscribed = false;
        }

        await StopAsync();
        _tray.Dispose();
        await _updateService.DisposeAsync();
        await _runtime.DisposeAsync();
    }

    /// <summary>
    /// Idempotent: a second call returns at once, so StartAsync can be repeated.
    /// </summary>
    private void EnsureSubscribed()
    {
        if (_eventsSubscribed)
        {
            return;
        }

        _runtime.StateChanged += OnStateChanged;
        _runtime.Connected += OnConnected;
        _runtime.AdapterMissing += OnAdapterMissing;
        _runtime.NicHealthNotice += OnNicHealthNotice;
        _runtime.SubscriptionExpired += OnSubscriptionExpired;
        _runtime.BillingPushReceived += OnBillingPushReceived;
        _runtime.AuthRevoked += OnAuthRevoked;
        _updateService.StatusChanged += OnUpdateStatusChanged;
        if (!_cultureSubscribed)
        {
            LocalizationManager.Instance.CultureChanged += OnCultureChanged;
            _cultureSubscribed = true;
        }

        _eventsSubscribed = true;
    }

    /// <summary>
    /// Runs on the dispatcher. It does nothing until some presentation has been stored.
    /// </summary>
    private void OnCultureChanged(object? sender, EventArgs e) =>
        SafeDispatch(() => _reapplyTrayPresentation?.Invoke());

    /// <summary>
    /// Only the AdapterMissing event sets recovery mode. A plain state change to AdapterMissing
    /// keeps the flag and otherwise falls through to the grey "not connected" presentation in
    /// ApplyState.
    /// </summary>
    private void OnStateChanged(object? sender, StateChangedEvent e)
    {
        if (e.To != AgentState.AdapterMissing)
        {
            _adapterRecoveryRequired = false;
        }

        SafeDispatch(() => ApplyCurrentPresentation(e.To));
    }

    private void OnConnected(object? sender, ConnectedEvent e)
    {
        _adapterRecoveryRequired = false;
        SafeDispatch(() => ApplyCurrentPresentation(AgentState.Connected));
    }

    /// <summary>
    /// The flag is set before dispatching, so any ApplyCurrentPresentation queued afterwards also
    /// shows the adapter check.
    /// </summary>
    private void OnAdapterMissing(object? sender, AdapterMissingEvent e)
    {
        _adapterRecoveryRequired = true;
        SafeDispatch(ApplyAdapterRecoveryState);
    }

    private void OnNicHealthNotice(object? sender, NicHealthNoticeEvent e)
    {
        // When the presenter returns null, no balloon is shown for that notice.
        var balloon = NicHealthNoticePresenter.Present(e.Notice);
        if (balloon is null)
        {
            return;
        }

        SafeDispatch(() => _tray.ShowBalloon(balloon.Title, balloon.Body, balloon.Kind));
    }

    /// <summary>
    /// Amber tray whose click opens the dashboard. It stays until the next state change or other
    /// event stores a new presentation.
    /// </summary>
    private void OnSubscriptionExpired(object? sender, SubscriptionExpiredEvent e)
    {
        SafeDispatch(() =>
        {
            _reapplyTrayPresentation = () =>
            {
                _tray.SetVisualState(TrayVisualState.Amber, Tooltip("Tray_Tooltip_SubscriptionAttention"));
                _tray.SetClickAction(() =>
                {
                    ManageSubscription();
                    return Task.CompletedTask;
                });
            };
            _reapplyTrayPresentation();
        });
    }

    private void OnBillingPushReceived(object? sender, BillingPushReceivedEvent e)
    {
        // Only Suspended has its own tooltip. Every other kind uses the
        // subscription-attention text.
        var tooltipKey = e.Kind == BillingPushKind.Suspended
            ? "Tray_Tooltip_BillingSuspended"
            : "Tray_Tooltip_SubscriptionAttention";
        SafeDispatch(() =>
        {
            _reapplyTrayPresentation = () =>
            {
                _tray.SetVisualState(TrayVisualState.Amber, Tooltip(tooltipKey));
                _tray.SetClickAction(() =>
                {
                    ManageSubscription();
                    return Task.CompletedTask;
                });
            };
            _reapplyTrayPresentation();
        });
    }

    /// <summary>
    /// Uses the Func&lt;Task&gt; overload, so a failure inside the awaited dialog or runtime stop
    /// reaches the dispatch failure log.
    /// </summary>
    private void OnAuthRevoked(object? sender, AuthRevokedEvent e)
    {
        SafeDispatch(() => HandleAuthRevokedAsync(e));
    }

    private void OnUpdateStatusChanged(object? sender, UpdateSnapshot snapshot)
    {
        SafeDispatch(() =>
        {
            // Statuses without a case show no balloon. The body text comes from the snapshot, not
            // from Strings.
            switch (snapshot.Status)
            {
                case UpdateAvailability.UpdateAvailable:
                    _tray.ShowBalloon(Strings.Get("Balloon_UpdateAvailable_Title"), snapshot.Message, TrayBalloonKind.Info);
                    break;
                case UpdateAvailability.ManualUpdateRequired:
                    _tray.ShowBalloon(
                        Strings.Get("Balloon_ManualUpdate_Title"),
                        snapshot.Message,
                        TrayBalloonKind.Warning);
                    break;
                case UpdateAvailability.InstallFailed:
                    _tray.ShowBalloon(
                        Strings.Get("Balloon_UpdateBlocked_Title"),
                        snapshot.Message,
                        TrayBalloonKind.Error);
                    break;
            }
        });
    }

    /// <summary>
    /// Fire-and-forget marshalling for event handlers, which can be raised off the UI thread. This
    /// overload covers synchronous work.
    /// </summary>
    private void SafeDispatch(Action action) =>
        SafeDispatchCore(() => _dispatcher.InvokeAsync(action));

    /// <summary>
    /// Overload for asynchronous work, so failures from the awaited task are observed too.
    /// </summary>
    private void SafeDispatch(Func<Task> action) =>
        SafeDispatchCore(() => _dispatcher.InvokeAsync(action));

    /// <summary>
    /// Failures from two sources are logged and never rethrown. A synchronous throw while starting
    /// the dispatch is caught below. An asynchronous fault is handled by the continuation, which
    /// runs only when the task faulted, not on success or cancellation, so task.Exception is
    /// non-null there. Cancellation is not logged.
    /// </summary>
    private void SafeDispatchCore(Func<Task> startDispatch)
    {
        try
        {
            _ = startDispatch().ContinueWith(
                task => LogDispatchFailure(task.Exception!.GetBaseException()),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        catch (Exception exception)
        {
            LogDispatchFailure(exception);
        }
    }

    /// <summary>
    /// Only the exception's type name is recorded, at Info level.
    /// </summary>
    private void LogDispatchFailure(Exception exception) =>
        _logger.Log(LogLevel.Info, "host_dispatch_error", new { exception = exception.GetType().Name });

    /// <summary>
    /// With AccountDeleted, it resets state, hides the tray, waits for the dialog, stops the
    /// runtime and exits, in that order. Otherwise DeviceRemoved gives an amber tray and any other
    /// reason gives a red "sign in again" tray. In both of those cases a click starts a fresh
    /// setup.
    /// </summary>
    private async Task HandleAuthRevokedAsync(AuthRevokedEvent e)
    {
        _adapterRecoveryRequired = false;
        if (e.AccountDeleted)
        {
            if (_accountDeletedHandled)
            {
                return;
            }

            _accountDeletedHandled = true;
            _stateResetter.ResetForFreshSetup();
            _tray.Hide();
            await _accountDeletedDialogService.ShowAsync();
            await _runtime.StopAsync();
            _appLifetime.Exit();
            return;
        }

        TrayVisualState visual;
        string tooltipKey;
        if (e.Reason != RevokeReason.DeviceRemoved)
        {
            visual = TrayVisualState.Red;
            tooltipKey = "Tray_Tooltip_SignInAgain";
        }
        else
        {
            visual = TrayVisualState.Amber;
            tooltipKey = "Tray_Tooltip_DeviceRemoved";
        }

        _reapplyTrayPresentation = () =>
        {
            _tray.SetVisualState(visual, Tooltip(tooltipKey));
            _tray.SetClickAction(BeginFreshSetupAsync);
        };
        _reapplyTrayPresentation();
    }

    private void ApplyCurrentPresentation(AgentState state)
    {
        if (_adapterRecoveryRequired)
        {
            ApplyAdapterRecoveryState();
            return;
        }

        ApplyState(state);
    }

    private void ApplyAdapterRecoveryState()
    {
        _reapplyTrayPresentation = () =>
        {
            _tray.SetVisualState(TrayVisualState.Amber, Tooltip("Tray_Tooltip_AdapterCheck"));
            _tray.SetClickAction(BeginAdapterRecoveryAsync);
        };
        _reapplyTrayPresentation();
    }

    /// <summary>
    /// Any state without a case leaves the current presentation and stored closure as they are.
    /// NotConfigured's click starts setup; the listed others open settings.
    /// </summary>
    private void ApplyState(AgentState state)
    {
        switch (state)
        {
            case AgentState.NotConfigured:
                SetTrayPresentation(TrayVisualState.Red, () => Tooltip("Tray_Tooltip_SetupNeeded"), BeginFreshSetupAsync);
                break;
            case AgentState.AdapterMissing:
                SetTrayPresentation(TrayVisualState.Grey, () => Tooltip("Tray_Tooltip_NotConnected"), OpenSettingsAsync);
                break;
            case AgentState.Connecting:
                SetTrayPresentation(TrayVisualState.AmberPulse, () => Tooltip("Tray_Tooltip_Connecting"), OpenSettingsAsync);
                break;
            case AgentState.Connected:
                // Passed as a delegate, so the config is reloaded, and a renamed device shows,
                // each time the presentation is applied or re-applied.
                SetTrayPresentation(TrayVisualState.Green, BuildConnectedTooltip, OpenSettingsAsync);
                break;
            case AgentState.Reconnecting:
                SetTrayPresentation(
                    TrayVisualState.GreyPulse,
                    () => Tooltip("Tray_Tooltip_Reconnecting"),
                    OpenSettingsAsync);
                break;
        }
    }

    /// <summary>
    /// Stores the closure before running it. The tooltip delegate is evaluated on every run, not
    /// once here.
    /// </summary>
    private void SetTrayPresentation(
        TrayVisualState visual,
        Func<string> tooltip,
        Func<Task> onClick)
    {
        _reapplyTrayPresentation = () =>
        {
            _tray.SetVisualState(visual, tooltip());
            _tray.SetClickAction(onClick);
        };
        _reapplyTrayPresentation();
    }

    /// <summary>
    /// Both parts are fetched at call time, in the current culture.
    /// </summary>
    private static string Tooltip(string suffixKey) => Strings.Get("Tray_Tooltip_Prefix") + Strings.Get(suffixKey);

    /// <summary>
    /// A null, empty or whitespace-only device name gives prefix + the "Connected" text. A name
    /// such as "Office PC" is put into the "ConnectedNamed" format string after the prefix.
    /// </summary>
    private string BuildConnectedTooltip()
    {
        var config = _configStore.Load();
        var prefix = Strings.Get("Tray_Tooltip_Prefix");
        return string.IsNullOrWhiteSpace(config.DeviceName)
            ? prefix + Strings.Get("Tray_Tooltip_Connected")
            : prefix + string.Format(CultureInfo.CurrentCulture, Strings.Get("Tray_Tooltip_ConnectedNamed"), config.DeviceName);
    }

    /// <summary>
    /// The autostart state is read before moving to the UI thread. The request gets flag values
    /// fixed when the window opens: auto-update is on only if the service is enabled and the config
    /// allows it. It also gets getters that reload the config on each call, so device name, adapter
    /// and account stay current after later saves.
    /// </summary>
    private async Task OpenSettingsAsync()
    {
        var autostartState = await _autostartRegistration.GetStateAsync();
        var isAutostartEnabled = StartupTaskAutostartRegistration.IsEnabled(autostartState);
        await _dispatcher.InvokeAsync(() => _settingsWindowService.Show(
            new SettingsWindowRequest(
                _runtime,
                _updateService,
                _dispatcher,
                _logger,
                () => _configStore.Load().DeviceName,
                _versionText,
                isAutostartEnabled,
                _updateService.IsEnabled && _configStore.Load().AutoUpdateEnabled,
                _updateService.IsEnabled,
                _configStore.Load().RelayEnabled,
                BeginFreshSetupAsync,
                ManageSubscription,
                ViewLogs,
                ViewConfigs,
                SetAutostartEnabled,
                SetAutoUpdateEnabled,
                _relayElectionCoordinator.SetEnabledAsync,
                InstallUpdateAsync,
                SendDiagnosticsAsync,
                QuitAsync,
                LocalizationManager.Instance.CurrentTag,
                tag =>
                {
                    // Load, modify, save: only PreferredLanguage changes, and every other config
                    // field is written back as loaded.
                    var current = _configStore.Load();
                    _configStore.Save(current with { PreferredLanguage = tag });
                },
                () => _configStore.Load().SelectedAdapterMac,
                () => _configStore.Load().AccountEmail,
                () => _configStore.Load().AccountName)));
    }

    /// <summary>
    /// The export cannot be cancelled from here. The status is returned to the settings window
    /// after the balloon has been shown.
    /// </summary>
    private async Task<DiagnosticsExportStatus> SendDiagnosticsAsync(IProgress<DiagnosticsPhase> progress)
    {
        var result = await _diagnosticsExporter.ExportAsync(progress, CancellationToken.None);
        await _dispatcher.InvokeAsync(() =>
        {
            if (result.Status == DiagnosticsExportStatus.Uploaded)
            {
                _tray.ShowBalloon(
                    Strings.Get("Balloon_DiagnosticsSent_Title"),
                    Strings.Get("Balloon_DiagnosticsSent_Body"),
                    TrayBalloonKind.Info);
            }
            else
            {
                // For any status other than Uploaded, opens the folder of the saved file when there
                // is one. The warning balloon shows either way.
                if (!string.IsNullOrEmpty(result.SavedPath))
                {
                    // The saved file's directory is opened, not the file itself. A path with no
                    // directory part opens nothing.
                    var folder = Path.GetDirectoryName(result.SavedPath);
                    if (!string.IsNullOrEmpty(folder))
                    {
                        _externalActions.OpenFile(folder);
                    }
                }

                _tray.ShowBalloon(
                    Strings.Get("Balloon_DiagnosticsSaved_Title"),
                    string.Format(CultureInfo.CurrentCulture, Strings.Get("Balloon_DiagnosticsSaved_Body"), AppLinks.SupportEmail),
                    TrayBalloonKind.Warning);
            }
        });
        return result.Status;
    }

    /// <summary>
    /// The snapshot must be taken before ResetForFreshSetup wipes tokens and config, otherwise an
    /// abandoned setup has nothing to restore. _setupInFlight stays true until the launcher calls
    /// one of the two callbacks.
    /// </summary>
    private async Task BeginFreshSetupAsync()
    {
        if (_setupInFlight)
        {
            return;
        }

        _setupInFlight = true;
        var snapshot = _stateResetter.Snapshot();
        await _runtime.StopAsync();
        _adapterRecoveryRequired = false;
        _stateResetter.ResetForFreshSetup();
        await _setupLauncher.LaunchAsync(
            SetupLaunchMode.Activate,
            CompleteFreshSetupAsync,
            () => RestoreAfterAbandonedSetupAsync(snapshot));
    }

    private async Task CompleteFreshSetupAsync()
    {
        _setupInFlight = false;
        await StartFromSetupCompletionAsync();
    }

    /// <summary>
    /// When the prior config was not SetupComplete, nothing is restored and the agent stays reset,
    /// with the runtime stopped. Restore or restart errors are logged as a warning, and the finally
    /// block always releases the setup guard.
    /// </summary>
    private async Task RestoreAfterAbandonedSetupAsync(AgentStateSnapshot snapshot)
    {
        try
        {
            if (!snapshot.Config.SetupComplete)
            {
                return;
            }

            _stateResetter.Restore(snapshot);
            await StartAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.Log(LogLevel.Warn, "abandon_restore_faulted", new { error = exception.Message });
        }
        finally
        {
            _setupInFlight = false;
        }
    }

    /// <summary>
    /// Unlike fresh setup, this keeps the stored credentials and config, is not guarded by
    /// _setupInFlight, and passes no abandon callback.
    /// </summary>
    private async Task BeginAdapterRecoveryAsync()
    {
        await _runtime.StopAsync();
        _adapterRecoveryRequired = false;
        await _setupLauncher.LaunchAsync(SetupLaunchMode.AdapterRecovery, StartFromSetupCompletionAsync);
    }

    private void ViewLogs() => _externalActions.OpenFile(AppPaths.AgentLogPath);

    /// <summary>
    /// Opens the config file when it exists, otherwise the application directory.
    /// </summary>
    private void ViewConfigs() => _externalActions.OpenFile(_configStore.Exists() ? AppPaths.ConfigPath : AppPaths.AppDirectory);

    private void ManageSubscription() => _externalActions.OpenUrl(AppLinks.Dashboard);

    /// <summary>
    /// Does nothing when the updater is disabled. It exits the app only when the status after the
    /// install call is InstallLaunched.
    /// </summary>
    private async Task InstallUpdateAsync()
    {
        if (!_updateService.IsEnabled)
        {
            return;
        }

        await _updateService.InstallAvailableUpdateAsync(CancellationToken.None);
        if (_updateService.Current.Status == UpdateAvailability.InstallLaunched)
        {
            _appLifetime.Exit();
        }
    }

    /// <summary>
    /// Returns the autostart state read back after the change, not the requested value. The warning
    /// balloon appears only when enabling did not take effect.
    /// </summary>
    private async Task<bool> SetAutostartEnabled(bool enabled)
    {
        if (enabled)
        {
            await _autostartRegistration.RegisterAsync(Path.Combine(AppContext.BaseDirectory, "TorraZo.App.exe"));
            var actual = StartupTaskAutostartRegistration.IsEnabled(await _autostartRegistration.GetStateAsync());
            if (!actual)
            {
                _tray.ShowBalloon(
                    Strings.Get("Balloon_AutostartFailed_Title"),
                    Strings.Get("Balloon_AutostartFailed_Body"),
                    TrayBalloonKind.Warning);
            }

            return actual;
        }
        else
        {
            await _autostartRegistration.RemoveAsync();
        }
        return StartupTaskAutostartRegistration.IsEnabled(await _autostartRegistration.GetStateAsync());
    }

    /// <summary>
    /// Load, modify, save, so only AutoUpdateEnabled changes.
    /// </summary>
    private void SetAutoUpdateEnabled(bool enabled)
    {
        var config = _configStore.Load();
        _configStore.Save(config with { AutoUpdateEnabled = enabled });
    }

    /// <summary>
    /// The runtime is stopped before the app lifetime exits.
    /// </summary>
    private async Task QuitAsync()
    {
        _adapterRecoveryRequired = false;
        await _runtime.StopAsync();
        _appLifetime.Exit();
    }

    /// <summary>
    /// Clears recovery mode before restarting so the first presentation after setup follows the
    /// runtime state.
    /// </summary>
    private async Task StartFromSetupCompletionAsync()
    {
        _adapterRecoveryRequired = false;
        await StartAsync(CancellationToken.None);
    }
}
