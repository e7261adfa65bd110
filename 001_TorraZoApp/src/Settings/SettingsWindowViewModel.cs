/*
 * Backs the settings window with bindable state drawn from the agent runtime (connection state and
 * billing snapshot), the auto-update service's snapshot and the localization manager's culture.
 * The constructor seeds every projection from the sources' current values and then subscribes to
 * their change events. Each event handler applies its update through SafeDispatch on the UI
 * dispatcher. Derived properties are computed on read, so whatever setter changes an input raises
 * notifications for every property that depends on it. User actions go out through the
 * SettingsWindowActions delegates, and Dispose detaches the event subscriptions when the window
 * closes.
 */
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TorraZo.Core.Api;
using TorraZo.App.Diagnostic;
using TorraZo.App.Host;
using TorraZo.App.Localization;
using TorraZo.Core.Logging;
using TorraZo.Core.Runtime;
using TorraZo.Core.Runtime.Events;
using TorraZo.App.Setup.ViewModels;
using TorraZo.App.Updater;
using StringsKeys = TorraZo.App.Localization.Strings;

namespace TorraZo.App.Settings;

/// <summary>
/// View model of the settings window: projects the runtime, billing and updater
/// state and forwards the window's toggles and actions through its wiring.
/// </summary>
internal sealed class SettingsWindowViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IAgentRuntimeClient _runtime;
    private readonly IAutoUpdateService _updateService;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger _logger;

    // Projection of the runtime, billing and updater state.
    private string _statusText;
    private AgentState _state;
    private bool _isConnected;
    private BillingSnapshotChangedEvent? _billingSnapshot;
    private UpdateSnapshot _updateSnapshot;
    private bool _isAutostartEnabled;
    private bool _isAutoUpdateEnabled;
    private bool _isRelayEnabled;
    /// <summary>
    /// Slot limit used in the relay messages until a successful election response replaces it.
    /// </summary>
    private int _relaySlotLimit = 2;
    private RelayElectionVisualState _relayElectionState;
    /// <summary>
    /// The state requested while an election is pending, used to pick the acquire or release
    /// wording; it is null whenever the state is not Pending.
    /// </summary>
    private bool? _relayElectionPendingTarget;
    /// <summary>
    /// Stays null until an election response arrives; the enabled message then falls back to 1 slot
    /// used.
    /// </summary>
    private int? _relaySlotsUsed;
    private bool _diagnosticsInProgress;
    private string _diagnosticsStatusText;
    private bool _disposed;
    /// <summary>
    /// These three values are read once in the constructor and never refreshed; null means the
    /// matching piece is left out of the strip or greeting.
    /// </summary>
    private readonly string? _adapterMac;
    private readonly string? _accountEmail;
    private readonly string? _accountName;
    private readonly LocalizationManager _localization;
    private const string MetadataStripSeparator = " · ";

    /// <summary>
    /// Each optional getter is invoked once here, so later changes to the adapter or account appear
    /// only in a newly built view model.
    /// </summary>
    public SettingsWindowViewModel(
        IAgentRuntimeClient runtime,
        IAutoUpdateService updateService,
        IUiDispatcher dispatcher,
        ILogger logger,
        Func<string> getDeviceName,
        string? versionText,
        bool isAutostartEnabled,
        bool isAutoUpdateEnabled,
        bool isSelfUpdateEnabled,
        bool isRelayEnabled,
        SettingsWindowActions actions,
        string? initialLanguageTag = null,
        Action<string>? persistLanguage = null,
        LocalizationManager? localization = null,
        Func<string?>? getAdapterMac = null,
        Func<string?>? getAccountEmail = null,
        Func<string?>? getAccountName = null)
    {
        _runtime = runtime;
        _updateService = updateService;
        _dispatcher = dispatcher;
        _logger = logger;
        VersionText = versionText;
        Actions = actions;
        _localization = localization ?? LocalizationManager.Instance;
        // Whitespace-only values become null, so they count as absent rather than producing empty
        // strip pieces.
        _adapterMac = NormalizeStripPiece(getAdapterMac?.Invoke());
        _accountEmail = NormalizeStripPiece(getAccountEmail?.Invoke());
        _accountName = NormalizeStripPiece(getAccountName?.Invoke());
        // Without persistLanguage a no-op is passed, so a switch still changes the live culture
        // but is not stored.
        LanguagePill = new LanguagePillViewModel(
            persistLanguage ?? (_ => { }),
            initialTag: initialLanguageTag ?? _localization.CurrentTag,
            applyLiveSwitch: _localization.SetCulture);
        _localization.CultureChanged += OnCultureChanged;
        var deviceName = getDeviceName();
        DeviceName = string.IsNullOrWhiteSpace(deviceName) ? Strings.Get(StringsKeys.Settings_DeviceName_Fallback) : deviceName;
        // State and billing must be read before ProjectStatusText, because the free-plan status
        // line depends on both fields.
        _state = _runtime.CurrentState;
        _billingSnapshot = _runtime.CurrentBillingSnapshot;
        _statusText = ProjectStatusText();
        _isConnected = _state == AgentState.Connected;
        IsSelfUpdateEnabled = isSelfUpdateEnabled;
        // When self-update is off, the snapshot stays Idle and no subscription is made, so the
        // update banner and install button stay hidden.
        _updateSnapshot = IsSelfUpdateEnabled ? _updateService.Current : UpdateSnapshot.Idle;
        _isAutostartEnabled = isAutostartEnabled;
        // Auto-update is forced off without self-update, and the IsAutoUpdateEnabled setter
        // ignores writes in that case.
        _isAutoUpdateEnabled = IsSelfUpdateEnabled && isAutoUpdateEnabled;
        _isRelayEnabled = isRelayEnabled;
        // The initial relay state comes only from the passed flag; no slot counts are known yet.
        _relayElectionState = isRelayEnabled ? RelayElectionVisualState.Enabled : RelayElectionVisualState.Off;

        _runtime.StateChanged += OnRuntimeStateChanged;
        _runtime.BillingSnapshotChanged += OnBillingSnapshotChanged;
        // Dispose checks the same flag, so the subscription and its removal stay paired.
        if (IsSelfUpdateEnabled)
        {
            _updateService.StatusChanged += OnUpdateStatusChanged;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The window's live wiring (the same delegates it passed).</summary>
    public SettingsWindowActions Actions { get; }

    /// <summary>
    /// The settings window's own language pill. Switching it swaps the culture in place
    /// for this session and persists the choice.
    /// </summary>
    public LanguagePillViewModel LanguagePill { get; }

    /// <summary>The device name, or a fallback label when none is known.</summary>
    public string DeviceName { get; }

    /// <summary><c>null</c> when the version cannot be read — the view omits the version line.</summary>
    public string? VersionText { get; }

    /// <summary>Whether the build may self-update (mirrors the window's wiring).</summary>
    public bool IsSelfUpdateEnabled { get; }

    /// <summary>
    /// The account name is inserted into the localized greeting template; without a name the
    /// greeting is empty and hidden.
    /// </summary>
    public string GreetingText
        => _accountName is null
            ? string.Empty
            : string.Format(
                CultureInfo.CurrentCulture,
                Strings.Get(StringsKeys.Settings_Greeting),
                _accountName);

    public bool ShowGreeting => _accountName is not null;

    /// <summary>
    /// Joins up to three pieces in a fixed order (uppercased adapter MAC, plan label, signed-in
    /// email line) with the separator; with only a MAC and a free-plan snapshot, the result is the
    /// MAC, the separator, then the free-plan label.
    /// </summary>
    public string MetadataStripText
    {
        get
        {
            var pieces = new List<string>(capacity: 3);
            if (_adapterMac is not null)
            {
                pieces.Add(_adapterMac.ToUpperInvariant());
            }

            // The plan piece depends on the billing snapshot, which is why the BillingSnapshot
            // setter raises MetadataStripText.
            var plan = PlanLabel;
            if (plan is not null)
            {
                pieces.Add(plan);
            }

            if (_accountEmail is not null)
            {
                pieces.Add(string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.Get(StringsKeys.Settings_MetaStrip_SignedInAs),
                    _accountEmail.ToUpperInvariant()));
            }

            return string.Join(MetadataStripSeparator, pieces);
        }
    }

    /// <summary>
    /// Rebuilds the whole strip just to test it; it is empty only when the MAC, the email and the
    /// billing snapshot are all absent.
    /// </summary>
    public bool ShowMetadataStrip => MetadataStripText.Length > 0;

    /// <summary>
    /// Null without a billing snapshot; the status "free" or "canceled" gives the free label, and
    /// any other status, including null, gives the full-plan label.
    /// </summary>
    private string? PlanLabel
    {
        get
        {
            var billing = _billingSnapshot;
            if (billing is null)
            {
                return null;
            }

            return IsFreePlanStatus(billing.SubscriptionStatus)
                ? Strings.Get(StringsKeys.Settings_MetaStrip_FreePlan)
                : Strings.Get(StringsKeys.Settings_MetaStrip_FullPlan);
        }
    }

    private static string? NormalizeStripPiece(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>The projected status line (never empty: <see cref="AgentState"/> is always known).</summary>
    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    /// <summary>Whether the agent is connected — drives the status dot.</summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set => Set(ref _isConnected, value);
    }

    /// <summary>
    /// This setter has no equality check, so every billing event raises all its dependents,
    /// including the status line, the strip and relay visibility.
    /// </summary>
    public BillingSnapshotChangedEvent? BillingSnapshot
    {
        get => _billingSnapshot;
        private set
        {
            _billingSnapshot = value;
            OnPropertyChanged(nameof(BillingSnapshot));
            OnPropertyChanged(nameof(ShowBillingBanner));
            OnPropertyChanged(nameof(BillingTitle));
            OnPropertyChanged(nameof(BillingMessage));
            OnPropertyChanged(nameof(BillingBannerBackground));
            OnPropertyChanged(nameof(BillingBannerBorder));
            // Reprojected because the free-plan status line depends on the billing snapshot as
            // well as the agent state.
            StatusText = ProjectStatusText();
            OnPropertyChanged(nameof(MetadataStripText));
            OnPropertyChanged(nameof(ShowMetadataStrip));
            OnPropertyChanged(nameof(ShowRelayElection));
        }
    }

    /// <summary>
    /// Shown when the device is paused or billing needs attention; when both are true, the paused
    /// texts and colours win.
    /// </summary>
    public bool ShowBillingBanner
        => _billingSnapshot is { DevicePaused: true } or { BillingNeedsAttention: true };

    /// <summary>
    /// A null snapshot or any CanUseRelay value other than true hides the relay election section.
    /// </summary>
    public bool ShowRelayElection => _billingSnapshot?.CanUseRelay == true;

    private bool IsDevicePaused => _billingSnapshot is { DevicePaused: true };

    public string BillingTitle
        => IsDevicePaused
            ? Strings.Get(StringsKeys.Settings_Billing_Paused_Title)
            : Strings.Get(StringsKeys.Settings_Billing_Attention_Title);

    public string BillingMessage
        => IsDevicePaused
            ? Strings.Get(StringsKeys.Settings_Billing_Paused_Message)
            : Strings.Get(StringsKeys.Settings_Billing_Attention_Message);

    /// <summary>
    /// The paused and attention banners use different brush strings, chosen by the same
    /// IsDevicePaused test as the texts.
    /// </summary>
    public string BillingBannerBackground => IsDevicePaused ? "#14FFB454" : "#14FF6B5E";

    public string BillingBannerBorder => IsDevicePaused ? "#FFB454" : "#FF6B5E";

    public bool IsAutostartEnabled
    {
        get => _isAutostartEnabled;
        set
        {
            // Returning on an unchanged value keeps a re-raised binding from starting a second
            // autostart request.
            if (_isAutostartEnabled == value)
            {
                return;
            }

            _isAutostartEnabled = value; // optimistic UI update; reconciled on completion
            OnPropertyChanged(nameof(IsAutostartEnabled));
            // The task is discarded; reconciliation happens in SetAutostartEnabledAsync when the
            // action completes.
            _ = SetAutostartEnabledAsync(value);
        }
    }

    /// <summary>
    /// Example: the user turns autostart on and the action returns false, so the toggle reverts to
    /// false; if the user had already turned it off again, the field no longer equals the requested
    /// true and nothing is touched.
    /// </summary>
    private async Task SetAutostartEnabledAsync(bool requested)
    {
        var effective = await Actions.SetAutostartEnabledAsync(requested);
        // If the request could not be honoured, the toggle snaps back to the effective value. If
        // it matches, or a newer request has changed the toggle since, no second notification is
        // raised.
        if (_isAutostartEnabled == requested && _isAutostartEnabled != effective)
        {
            _isAutostartEnabled = effective;
            OnPropertyChanged(nameof(IsAutostartEnabled));
        }
    }

    public bool IsAutoUpdateEnabled
    {
        get => _isAutoUpdateEnabled;
        set
        {
            // Writes are ignored without self-update, so the toggle keeps reporting false.
            if (!IsSelfUpdateEnabled)
            {
                return;
            }

            if (_isAutoUpdateEnabled == value)
            {
                return;
            }

            _isAutoUpdateEnabled = value;
            // The choice is passed to the wiring before the view is notified.
            Actions.SetAutoUpdateEnabled(value);
            OnPropertyChanged(nameof(IsAutoUpdateEnabled));
        }
    }

    /// <summary>Whether this device is currently elected as a relay.</summary>
    public bool IsRelayEnabled => _isRelayEnabled;

    /// <summary>
    /// While Pending, RelayElectionControlEnabled is false, so the toggle cannot start a second
    /// request.
    /// </summary>
    public bool RelayElectionPending => _relayElectionState == RelayElectionVisualState.Pending;

    public bool RelayElectionControlEnabled => !RelayElectionPending;

    /// <summary>
    /// These three states share the error styling; CapDenied, Failed and ReconnectFailed each get
    /// their own message.
    /// </summary>
    public bool ShowRelayElectionError
        => _relayElectionState is RelayElectionVisualState.CapDenied
            or RelayElectionVisualState.Failed
            or RelayElectionVisualState.ReconnectFailed;

    public bool ShowRelayCleanBreakExplanation => _relayElectionState == RelayElectionVisualState.Off;

    /// <summary>
    /// Pending uses the release wording only for an explicit false target. Enabled formats slots
    /// used (1 if unknown) and the limit, so before any response the arguments are 1 and 2.
    /// CapDenied passes the limit for both placeholders.
    /// </summary>
    public string RelayElectionMessage
        => _relayElectionState switch
        {
            RelayElectionVisualState.Pending
                => _relayElectionPendingTarget == false
                    ? Strings.Get(StringsKeys.Settings_RelayElection_PendingRelease)
                    : Strings.Get(StringsKeys.Settings_RelayElection_Pending),
            RelayElectionVisualState.Enabled
                => string.Format(CultureInfo.CurrentCulture,
                    Strings.Get(StringsKeys.Settings_RelayElection_Enabled),
                    _relaySlotsUsed ?? 1, _relaySlotLimit),
            RelayElectionVisualState.CapDenied
                => string.Format(CultureInfo.CurrentCulture,
                    Strings.Get(StringsKeys.Settings_RelayElection_CapDenied), _relaySlotLimit, _relaySlotLimit),
            RelayElectionVisualState.Failed
                => Strings.Get(StringsKeys.Settings_RelayElection_Failed),
            RelayElectionVisualState.ReconnectFailed
                => Strings.Get(StringsKeys.Settings_RelayElection_ReconnectFailed),
            _ => Strings.Get(StringsKeys.Settings_RelayElection_CleanBreak),
        };

    public async Task SetRelayEnabledAsync(bool enabled)
    {
        // Rejected or no-op requests still raise IsRelayEnabled so that a two-way bound toggle
        // re-reads the stored value.
        if (RelayElectionPending || enabled == _isRelayEnabled)
        {
            OnPropertyChanged(nameof(IsRelayEnabled));
            return;
        }

        // The target is set before entering Pending so the pending message already has the right
        // wording.
        _relayElectionPendingTarget = enabled;
        SetRelayElectionState(RelayElectionVisualState.Pending);
        try
        {
            var outcome = await Actions.SetRelayElectionAsync(enabled);
            if (outcome.Election.Elected != enabled)
            {
                // A response that contradicts the request is treated as a failure: the general
                // catch logs it and shows Failed, and the stored relay flag keeps its old value.
                throw new ApiException("Relay-election response did not match the requested state");
            }

            // The election values are stored only after the response is checked against the
            // request.
            _isRelayEnabled = outcome.Election.Elected;
            _relaySlotsUsed = outcome.Election.Used;
            _relaySlotLimit = outcome.Election.Limit;
            // An unhealthy reconnect shows ReconnectFailed even though the new election result has
            // already been stored.
            SetRelayElectionState(!outcome.ReconnectHealthy
                ? RelayElectionVisualState.ReconnectFailed
                : outcome.Election.Elected
                    ? RelayElectionVisualState.Enabled
                    : RelayElectionVisualState.Off);
        }
        catch (RelayCapReachedException)
        {
            // A cap refusal is not logged; its message uses whatever limit is currently stored,
            // either the default or the limit from an earlier response.
            SetRelayElectionState(RelayElectionVisualState.CapDenied);
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged.
            _logger.Log(LogLevel.Warn, "settings_relay_election_failed",
                new { error = exception.GetType().Name });
            SetRelayElectionState(RelayElectionVisualState.Failed);
        }
    }

    /// <summary>
    /// Leaving Pending always clears the pending target; every relay-derived property is raised
    /// because each one depends on this state.
    /// </summary>
    private void SetRelayElectionState(RelayElectionVisualState state)
    {
        _relayElectionState = state;
        if (state != RelayElectionVisualState.Pending)
        {
            _relayElectionPendingTarget = null;
        }

        OnPropertyChanged(nameof(IsRelayEnabled));
        OnPropertyChanged(nameof(RelayElectionPending));
        OnPropertyChanged(nameof(RelayElectionControlEnabled));
        OnPropertyChanged(nameof(ShowRelayElectionError));
        OnPropertyChanged(nameof(ShowRelayCleanBreakExplanation));
        OnPropertyChanged(nameof(RelayElectionMessage));
    }

    /// <summary>The projected updater state.</summary>
    public UpdateSnapshot UpdateSnapshot
    {
        get => _updateSnapshot;
        // Like BillingSnapshot, this setter has no equality check and raises every update-derived
        // property on each event.
        private set
        {
            _updateSnapshot = value;
            OnPropertyChanged(nameof(UpdateSnapshot));
            OnPropertyChanged(nameof(ShowUpdateBanner));
            OnPropertyChanged(nameof(UpdateTitle));
            OnPropertyChanged(nameof(UpdateMessage));
            OnPropertyChanged(nameof(UpdateVersionText));
            OnPropertyChanged(nameof(ShowUpdateVersionChip));
            OnPropertyChanged(nameof(ShowInstallButton));
            OnPropertyChanged(nameof(UpdateBannerBackground));
            OnPropertyChanged(nameof(UpdateBannerBorder));
            OnPropertyChanged(nameof(ShowUpdateProgress));
            OnPropertyChanged(nameof(UpdateProgressIsIndeterminate));
            OnPropertyChanged(nameof(UpdateProgressValue));
        }
    }

    /// <summary>
    /// Only these five statuses surface a banner, and only when self-update is enabled; any other
    /// status hides it.
    /// </summary>
    public bool ShowUpdateBanner
        => IsSelfUpdateEnabled && _updateSnapshot.Status is
            UpdateAvailability.UpdateAvailable or
            UpdateAvailability.Installing or
            UpdateAvailability.ManualUpdateRequired or
            UpdateAvailability.InstallFailed or
            UpdateAvailability.InstallLaunched;

    /// <summary>
    /// Statuses not listed fall back to the unknown title.
    /// </summary>
    public string UpdateTitle
        => _updateSnapshot.Status switch
        {
            UpdateAvailability.UpdateAvailable => Strings.Get(StringsKeys.Settings_Update_Available_Title),
            UpdateAvailability.Installing => Strings.Get(StringsKeys.Settings_Update_Installing_Title),
            UpdateAvailability.ManualUpdateRequired => Strings.Get(StringsKeys.Settings_Update_ManualRequired_Title),
            UpdateAvailability.InstallFailed => Strings.Get(StringsKeys.Settings_Update_Failed_Title),
            UpdateAvailability.InstallLaunched => Strings.Get(StringsKeys.Settings_Update_Launched_Title),
            _ => Strings.Get(StringsKeys.Settings_Update_Unknown_Title),
        };

    public string UpdateMessage => _updateSnapshot.Message;

    /// <summary>
    /// Empty when the snapshot carries no update, which hides the version chip.
    /// </summary>
    public string UpdateVersionText => _updateSnapshot.Update?.VersionText ?? string.Empty;

    public bool ShowUpdateVersionChip => UpdateVersionText.Length > 0;

    public bool ShowInstallButton
        => IsSelfUpdateEnabled && _updateSnapshot.Status == UpdateAvailability.UpdateAvailable;

    public bool ShowUpdateProgress => _updateSnapshot.Status == UpdateAvailability.Installing;

    /// <summary>
    /// Installing without a known fraction shows an indeterminate bar instead of a value.
    /// </summary>
    public bool UpdateProgressIsIndeterminate => ShowUpdateProgress && _updateSnapshot.Progress?.Fraction is null;

    /// <summary>
    /// The fraction is scaled to a percentage: 0.42 gives 42, and a missing fraction gives 0.
    /// </summary>
    public double UpdateProgressValue => (_updateSnapshot.Progress?.Fraction ?? 0) * 100d;

    /// <summary>
    /// Manual-update-required and install-failed each get their own pair of brush strings; every
    /// other status uses the default pair.
    /// </summary>
    public string UpdateBannerBackground
        => _updateSnapshot.Status switch
        {
            UpdateAvailability.ManualUpdateRequired => "#14FFB454",
            UpdateAvailability.InstallFailed => "#14FF6B5E",
            _ => "#0E2A1D",
        };

    public string UpdateBannerBorder
        => _updateSnapshot.Status switch
        {
            UpdateAvailability.ManualUpdateRequired => "#FFB454",
            UpdateAvailability.InstallFailed => "#FF6B5E",
            _ => "#2CE08C",
        };

    public bool DiagnosticsInProgress
    {
        get => _diagnosticsInProgress;
        private set => Set(ref _diagnosticsInProgress, value);
    }

    public string DiagnosticsStatusText
    {
        get => _diagnosticsStatusText;
        private set
        {
            // ShowDiagnosticsStatus is raised only when the text actually changes, because Set
            // reports whether it stored a new value.
            if (Set(ref _diagnosticsStatusText, value))
            {
                OnPropertyChanged(nameof(ShowDiagnosticsStatus));
            }
        }
    }

    public bool ShowDiagnosticsStatus => !string.IsNullOrEmpty(_diagnosticsStatusText);

    /// <summary>
    /// The in-progress flag blocks re-entry. If the action throws, the finally still clears the
    /// flag, the exception reaches the caller, and the status text keeps the last phase shown.
    /// </summary>
    public async Task SendDiagnosticsAsync()
    {
        if (DiagnosticsInProgress)
        {
            return;
        }

        DiagnosticsInProgress = true;
        DiagnosticsStatusText = Strings.Get(StringsKeys.Settings_Diagnostics_Collecting);
        // Each reported phase is described and applied through the dispatcher rather than set
        // directly.
        var progress = new SynchronousProgress<DiagnosticsPhase>(phase =>
            SafeDispatch(() => DiagnosticsStatusText = DescribePhase(phase)));
        try
        {
            var status = await Actions.SendDiagnosticsAsync(progress);
            // Only an Uploaded result reads as sent; any other result reads as saved locally.
            var terminalText = status == DiagnosticsExportStatus.Uploaded
                ? Strings.Get(StringsKeys.Settings_Diagnostics_Sent)
                : Strings.Get(StringsKeys.Settings_Diagnostics_SavedLocally);
            SafeDispatch(() => DiagnosticsStatusText = terminalText);
        }
        finally
        {
            DiagnosticsInProgress = false;
        }
    }

    /// <summary>
    /// Phases not listed map to the generic working text.
    /// </summary>
    private static string DescribePhase(DiagnosticsPhase phase)
        => phase switch
        {
            DiagnosticsPhase.Collecting => Strings.Get(StringsKeys.Settings_Diagnostics_Collecting),
            DiagnosticsPhase.Uploading => Strings.Get(StringsKeys.Settings_Diagnostics_Uploading),
            _ => Strings.Get(StringsKeys.Settings_Diagnostics_Working),
        };

    /// <summary>Logs an abnormal quit-shutdown outcome.</summary>
    public void LogQuitFailure(Exception exception)
        => _logger.Log(LogLevel.Error, "settings_quit_shutdown_failed",
            new { exception = exception.GetType().Name, message = exception.Message });

    /// <summary>Records the deliberate full-quit click.</summary>
    public void LogQuitClicked()
        => _logger.Log(LogLevel.Info, "settings_quit_clicked", null);

    /// <summary>
    /// Records that the user pressed Install-update and from which surfaced state.
    /// </summary>
    public void LogInstallUpdateClicked()
    {
        // Nothing is logged when self-update is disabled, matching the hidden install button.
        if (!IsSelfUpdateEnabled)
        {
            return;
        }

        _logger.Log(LogLevel.Info, "settings_update_install_clicked",
            new { available_version = _updateSnapshot.Update?.VersionText, status = _updateSnapshot.Status.ToString() });
    }

    /// <summary>The window is closing: stop observing so it does no further work.</summary>
    public void Dispose()
    {
        // Repeated calls are ignored, so the handlers are removed only once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _runtime.StateChanged -= OnRuntimeStateChanged;
        _runtime.BillingSnapshotChanged -= OnBillingSnapshotChanged;
        if (IsSelfUpdateEnabled)
        {
            // The same IsSelfUpdateEnabled test as in the constructor, so only a handler that was
            // added is removed.
            _updateService.StatusChanged -= OnUpdateStatusChanged;
        }

        _localization.CultureChanged -= OnCultureChanged;
    }

    /// <summary>
    /// Re-raises the properties whose text comes from localized resources; the status line is
    /// reprojected because its value is cached in a field.
    /// </summary>
    private void OnCultureChanged(object? sender, EventArgs e)
    {
        StatusText = ProjectStatusText();
        OnPropertyChanged(nameof(BillingTitle));
        OnPropertyChanged(nameof(BillingMessage));
        OnPropertyChanged(nameof(UpdateTitle));
        OnPropertyChanged(nameof(UpdateMessage));
        OnPropertyChanged(nameof(MetadataStripText));
        OnPropertyChanged(nameof(GreetingText));
        OnPropertyChanged(nameof(RelayElectionMessage));
    }

    /// <summary>
    /// Only the target state is used; the update runs on the dispatcher.
    /// </summary>
    private void OnRuntimeStateChanged(object? sender, StateChangedEvent e)
        => SafeDispatch(() => ApplyState(e.To));

    private void OnBillingSnapshotChanged(object? sender, BillingSnapshotChangedEvent e)
        => SafeDispatch(() => BillingSnapshot = e);

    private void OnUpdateStatusChanged(object? sender, UpdateSnapshot snapshot)
        => SafeDispatch(() => UpdateSnapshot = snapshot);

    /// <summary>
    /// The state is stored before reprojecting, because ProjectStatusText reads the field rather
    /// than the argument.
    /// </summary>
    private void ApplyState(AgentState state)
    {
        _state = state;
        StatusText = ProjectStatusText();
        IsConnected = state == AgentState.Connected;
    }

    /// <summary>
    /// Dispatches fire-and-forget, logging a dispatch fault instead of leaving it unobserved.
    /// </summary>
    private void SafeDispatch(Action action)
    {
        try
        {
            // The combined options leave only the faulted case, so the continuation runs only when
            // the dispatched action failed and t.Exception is non-null. It runs inline on the
            // default scheduler and logs the innermost exception.
            _ = _dispatcher.InvokeAsync(action).ContinueWith(
                t => LogDispatchFailure(t.Exception!.GetBaseException()),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        catch (Exception exception) // the dispatcher refused the action outright
        {
            LogDispatchFailure(exception);
        }
    }

    /// <summary>
    /// Dispatch faults are logged at Info with only the exception type name.
    /// </summary>
    private void LogDispatchFailure(Exception exception)
        => _logger.Log(LogLevel.Info, "settings_runtime_stream_error",
            new { exception = exception.GetType().Name });

    /// <summary>
    /// The settings-window status line. The free-plan line is shown only in the
    /// <see cref="AgentState.Connecting"/> / <see cref="AgentState.Reconnecting"/> states
    /// while the device is not paused; otherwise the connection status is shown.
    /// </summary>
    private string ProjectStatusText()
        => IsFreePlanStatusLine ? Strings.Get(StringsKeys.Settings_Status_FreePlan) : ProjectConnectionStatusText(_state);

    /// <summary>
    /// Example: a state of Reconnecting with a non-paused snapshot whose status is "Canceled" gives
    /// the free-plan line; a state of Connected, a paused device or a null snapshot gives the
    /// connection text.
    /// </summary>
    private bool IsFreePlanStatusLine
        => _state is AgentState.Connecting or AgentState.Reconnecting
           && _billingSnapshot is { DevicePaused: false } billing
           && IsFreePlanStatus(billing.SubscriptionStatus);

    /// <summary>
    /// The comparison ignores case, and a null status matches neither value.
    /// </summary>
    private static bool IsFreePlanStatus(string? subscriptionStatus)
        => string.Equals(subscriptionStatus, "free", StringComparison.OrdinalIgnoreCase)
           || string.Equals(subscriptionStatus, "canceled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Revoked maps to the sign-in-required text; states not listed fall back to the unknown text.
    /// </summary>
    private static string ProjectConnectionStatusText(AgentState state)
        => state switch
        {
            AgentState.NotConfigured => Strings.Get(StringsKeys.Settings_Status_SetupNeeded),
            AgentState.Offline => Strings.Get(StringsKeys.Settings_Status_Offline),
            AgentState.Connecting => Strings.Get(StringsKeys.Settings_Status_Connecting),
            AgentState.Connected => Strings.Get(StringsKeys.Settings_Status_Connected),
            AgentState.Reconnecting => Strings.Get(StringsKeys.Settings_Status_Reconnecting),
            AgentState.Revoked => Strings.Get(StringsKeys.Settings_Status_SignInRequired),
            _ => Strings.Get(StringsKeys.Settings_Status_Unknown),
        };

    /// <summary>
    /// Returns whether a new value was stored, so callers such as DiagnosticsStatusText can raise
    /// extra dependent notifications only on a real change.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// The event is raised on whatever thread calls this; updates from events reach it through the
    /// dispatcher.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
