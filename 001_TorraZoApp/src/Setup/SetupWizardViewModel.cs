/*
 * Drives the setup wizard through Activate, Adapter, Register and Diagnostic. StartAsync either
 * begins at Activate or, from a saved progress snapshot less than an hour old, restores the
 * session and jumps to the screen after the last one completed. Each Show method sets
 * CurrentScreenId, builds that screen's view model around the shared SessionState and progress
 * store, publishes it and initializes it. The callbacks given to each screen call the next Show
 * method. Completion awaits the optional callback, then raises Completed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorraZo.App.Localization;
using System.Collections.Generic;
using System.Linq;
using TorraZo.App.Setup.ViewModels;
using TorraZo.Core.Configuration;
using TorraZo.Core.Credentials;
using TorraZo.Core.Logging;
using TorraZo.Core.Localization;
using TorraZo.Core.Network;
using TorraZo.Core.Time;

namespace TorraZo.App.Setup;

internal sealed class SetupWizardViewModel : ViewModels.ObservableObject, IDisposable
{
    private readonly ISetupApiClient _apiClient;
    private readonly ICredentialStore _credentialStore;
    private readonly INetworkAdapterEnumerator _adapterEnumerator;
    private readonly IDiagnosticService _diagnosticService;
    private readonly ConfigStore _configStore;
    private readonly ISetupProgressStore _progressStore;
    private readonly IEmailPrefillProvider _emailPrefillProvider;
    private readonly IComputerNameProvider _computerNameProvider;
    private readonly IClock _clock;
    private readonly ILogger _logger;
    private readonly string _resolvedBackendUrl;
    private readonly Func<Task>? _completedCallback;
    private readonly string _initialLanguageTag;
    private readonly Action<string> _applyCulture;
    private readonly LocalizationManager _localization;
    private SetupScreenId _currentScreenId;
    private object? _currentViewModel;

    public SetupWizardViewModel(
        ISetupApiClient apiClient,
        ICredentialStore credentialStore,
        INetworkAdapterEnumerator adapterEnumerator,
        IDiagnosticService diagnosticService,
        ConfigStore configStore,
        ISetupProgressStore progressStore,
        IEmailPrefillProvider emailPrefillProvider,
        IComputerNameProvider computerNameProvider,
        IClock clock,
        ILogger logger,
        string resolvedBackendUrl,
        SetupSessionState? sessionState = null,
        Func<Task>? completedCallback = null,
        string? initialLanguageTag = null,
        Action<string>? applyCulture = null,
        LocalizationManager? localization = null)
    {
        _apiClient = apiClient;
        _credentialStore = credentialStore;
        _adapterEnumerator = adapterEnumerator;
        _diagnosticService = diagnosticService;
        _configStore = configStore;
        _progressStore = progressStore;
        _emailPrefillProvider = emailPrefillProvider;
        _computerNameProvider = computerNameProvider;
        _clock = clock;
        _logger = logger;
        _resolvedBackendUrl = resolvedBackendUrl;
        _completedCallback = completedCallback;
        _applyCulture = applyCulture ?? StartupCulture.Apply;
        _localization = localization ?? LocalizationManager.Instance;
        // When Canonicalize yields null, the localization manager's current tag becomes the
        // starting language.
        _initialLanguageTag = SupportedLanguages.Canonicalize(initialLanguageTag) ?? _localization.CurrentTag;
        SessionState = sessionState ?? new SetupSessionState();
        // The pill saves a chosen tag to config through PersistPreferredLanguage. It applies the
        // tag by switching the localization manager's culture first and then running the culture
        // action.
        LanguagePill = new LanguagePillViewModel(
            PersistPreferredLanguage,
            _initialLanguageTag,
            tag =>
            {
                _localization.SetCulture(tag);
                _applyCulture(tag);
            });
        // Removed again in Dispose; until then the localization manager's event keeps a reference
        // to this view model.
        _localization.CultureChanged += OnCultureChanged;
    }

    public event EventHandler? Completed;

    public LanguagePillViewModel LanguagePill { get; }

    public SetupSessionState SessionState { get; }

    public SetupScreenId CurrentScreenId
    {
        get => _currentScreenId;
        private set
        {
            // Dependent properties are raised only when SetProperty reports a change, so the
            // heading, description and progress bar follow the screen.
            if (SetProperty(ref _currentScreenId, value))
            {
                OnPropertyChanged(nameof(CurrentStepHeading));
                OnPropertyChanged(nameof(CurrentStepDescription));
                OnPropertyChanged(nameof(StepProgress));
            }
        }
    }

    public object? CurrentViewModel
    {
        get => _currentViewModel;
        private set => SetProperty(ref _currentViewModel, value);
    }

    public IReadOnlyList<SetupStepState> StepProgress =>
        SetupStepProgress.Project(CurrentScreenId);

    /// <summary>
    /// Strings are looked up on each read, so after a culture change OnCultureChanged only has to
    /// raise the property to show the new language.
    /// </summary>
    public string CurrentStepHeading => CurrentScreenId switch
    {
        SetupScreenId.LanguagePicker => Strings.Get("LanguagePicker_Title"),
        SetupScreenId.Activate => Strings.Get("Wizard_Activate_Heading"),
        SetupScreenId.Adapter => Strings.Get("Wizard_Adapter_Heading"),
        SetupScreenId.Register => Strings.Get("Wizard_Register_Heading"),
        SetupScreenId.Diagnostic => Strings.Get("Wizard_Diagnostic_Heading"),
        _ => Strings.Get("Common_AppName"),
    };

    public string CurrentStepDescription => CurrentScreenId switch
    {
        SetupScreenId.LanguagePicker => Strings.Get("LanguagePicker_Description"),
        SetupScreenId.Activate => Strings.Get("Wizard_Activate_Description"),
        SetupScreenId.Adapter => Strings.Get("Wizard_Adapter_Description"),
        SetupScreenId.Register => Strings.Get("Wizard_Register_Description"),
        SetupScreenId.Diagnostic => Strings.Get("Wizard_Diagnostic_Description"),
        _ => string.Empty,
    };

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        SetupProgressSnapshot? snapshot = _progressStore.Load();
        // Snapshots age out after one hour. For one saved at 10:00, a read at 10:59 resumes. At
        // 11:00 the difference equals one hour, fails the strict comparison and starts over at
        // Activate.
        if (snapshot is null || !CanResume(snapshot))
        {
            ShowActivate();
            return;
        }

        SessionState.Email = snapshot.Email;
        SessionState.AccountName = snapshot.AccountName;
        SessionState.SelectedAdapterMac = snapshot.AdapterMac;
        var resolvedAdapter = ResolveAdapter(snapshot);
        SessionState.SelectedAdapterName = resolvedAdapter.Description;
        SessionState.SelectedAdapterAlias = resolvedAdapter.Alias;
        // The banner is shown only if the snapshot asked for it and an adapter name could be
        // restored.
        SessionState.ShowAdapterConfirmationBanner =
            snapshot.ShowAdapterConfirmationBanner && !string.IsNullOrWhiteSpace(SessionState.SelectedAdapterName);
        // The token is not part of the snapshot; it is read from the credential store under its
        // own key.
        SessionState.SessionToken = _credentialStore.Get("session_token");

        // Resumes at the screen after the last completed one. Activate and Adapter resumes need a
        // non-blank session token; without one they fall to the default and restart at Activate. A
        // completed Register resumes at diagnostics without that check.
        switch (snapshot.LastScreenCompleted)
        {
            case SetupScreenId.LanguagePicker:
                ShowActivate();
                break;
            case SetupScreenId.Activate when !string.IsNullOrWhiteSpace(SessionState.SessionToken):
                ShowAdapter(allowAutoSkip: true);
                break;
            case SetupScreenId.Adapter when !string.IsNullOrWhiteSpace(SessionState.SessionToken):
                ShowRegister();
                break;
            case SetupScreenId.Register:
                await ShowDiagnosticAsync(cancellationToken);
                break;
            default:
                ShowActivate();
                break;
        }
    }

    /// <summary>
    /// Unsubscribes from culture changes, disposes the current screen's view model if it is
    /// disposable, and clears the session state. SetupWindow calls this when it closes.
    /// </summary>
    public void Dispose()
    {
        _localization.CultureChanged -= OnCultureChanged;
        (_currentViewModel as IDisposable)?.Dispose();
        SessionState.Clear();
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CurrentStepHeading));
        OnPropertyChanged(nameof(CurrentStepDescription));
    }

    /// <summary>
    /// Reads the whole config and saves a copy with only the preferred language changed.
    /// </summary>
    private void PersistPreferredLanguage(string tag)
    {
        AgentConfig current = _configStore.Load();
        _configStore.Save(current with { PreferredLanguage = tag });
    }

    private bool CanResume(SetupProgressSnapshot snapshot)
    {
        return _clock.UtcNow - snapshot.Timestamp < TimeSpan.FromHours(1);
    }

    /// <summary>
    /// Stored name and alias win. Adapters are enumerated only when at least one of them is missing
    /// and a MAC is known, and the MAC match ignores case. Example: a snapshot with a name, a blank
    /// alias and a MAC matching an adapter keeps the stored name and takes that adapter's alias.
    /// With no match, the alias is null.
    /// </summary>
    private (string? Description, string? Alias) ResolveAdapter(SetupProgressSnapshot snapshot)
    {
        bool hasStoredDescription = !string.IsNullOrWhiteSpace(snapshot.AdapterName);
        bool hasStoredAlias = !string.IsNullOrWhiteSpace(snapshot.AdapterAlias);
        if (hasStoredDescription && hasStoredAlias)
        {
            return (snapshot.AdapterName!, snapshot.AdapterAlias!);
        }

        if (string.IsNullOrWhiteSpace(snapshot.AdapterMac))
        {
            return (hasStoredDescription ? snapshot.AdapterName : null,
                    hasStoredAlias ? snapshot.AdapterAlias : null);
        }

        NetworkAdapter? resolved = _adapterEnumerator.Enumerate()
            .FirstOrDefault(adapter => string.Equals(adapter.MacAddress, snapshot.AdapterMac, StringComparison.OrdinalIgnoreCase));
        string? preferredDescription = hasStoredDescription ? snapshot.AdapterName : resolved?.Name;
        string? preferredAlias = hasStoredAlias ? snapshot.AdapterAlias : resolved?.Alias;
        return (preferredDescription, preferredAlias);
    }

    /// <summary>
    /// The screen id is set before the view model is built, so the heading and progress change with
    /// the switch. When activation finishes, the callback moves to Adapter with auto-skip allowed.
    /// </summary>
    private void ShowActivate()
    {
        CurrentScreenId = SetupScreenId.Activate;
        var dashboardUrl = BackendUrlResolver.DashboardUrlFor(_resolvedBackendUrl);
        var viewModel = new ActivateViewModel(
            _apiClient,
            _credentialStore,
            SessionState,
            _progressStore,
            _emailPrefillProvider,
            dashboardUrl,
            () =>
            {
                ShowAdapter(allowAutoSkip: true);
                return Task.CompletedTask;
            });
        CurrentViewModel = viewModel;
        viewModel.Initialize();
    }

    /// <summary>
    /// Forward paths pass allowAutoSkip true; only the back path from Register passes false.
    /// Finishing the adapter step calls ShowRegister.
    /// </summary>
    private void ShowAdapter(bool allowAutoSkip = true)
    {
        CurrentScreenId = SetupScreenId.Adapter;
        var viewModel = new AdapterViewModel(
            _adapterEnumerator,
            SessionState,
            _progressStore,
            ShowRegister,
            _logger,
            BackendUrlResolver.SetupGuideUrlFor(_resolvedBackendUrl));
        CurrentViewModel = viewModel;
        viewModel.Initialize(allowAutoSkip);
    }

    /// <summary>
    /// Register can lead three ways. An expired session clears the token and restarts at Activate.
    /// Continuing opens diagnostics. Going back clears the adapter confirmation banner before
    /// reopening Adapter without auto-skip.
    /// </summary>
    private void ShowRegister()
    {
        CurrentScreenId = SetupScreenId.Register;
        var dashboardUrl = BackendUrlResolver.DashboardUrlFor(_resolvedBackendUrl);
        var viewModel = new RegisterViewModel(
            _apiClient,
            _credentialStore,
            _configStore,
            SessionState,
            _progressStore,
            _computerNameProvider,
            dashboardUrl,
            sessionExpiredAction: () =>
            {
                SessionState.SessionToken = null;
                ShowActivate();
                return Task.CompletedTask;
            },
            continueAction: () => ShowDiagnosticAsync(),
            goBackAction: () =>
            {
                ClearAdapterConfirmationBanner();
                ShowAdapter(allowAutoSkip: false);
            });
        CurrentViewModel = viewModel;
        viewModel.Initialize();
    }

    /// <summary>
    /// Does nothing if the banner is already off. Otherwise it turns the banner off in the session.
    /// When an adapter MAC is known, it also rewrites the snapshot as Adapter completed with the
    /// banner off, so a later resume does not show it again. The new timestamp also restarts the
    /// one-hour resume window.
    /// </summary>
    private void ClearAdapterConfirmationBanner()
    {
        if (!SessionState.ShowAdapterConfirmationBanner)
        {
            return;
        }

        SessionState.ShowAdapterConfirmationBanner = false;
        if (string.IsNullOrWhiteSpace(SessionState.SelectedAdapterMac))
        {
            return;
        }

        _progressStore.Save(new SetupProgressSnapshot(
            SetupScreenId.Adapter,
            SessionState.Email,
            SessionState.SelectedAdapterMac!,
            _clock.UtcNow)
        {
            AdapterName = SessionState.SelectedAdapterName,
            AdapterAlias = SessionState.SelectedAdapterAlias,
            ShowAdapterConfirmationBanner = false,
            AccountName = SessionState.AccountName,
        });
    }

    /// <summary>
    /// On completion the optional callback is awaited first and Completed is raised only
    /// afterwards, so SetupWindow closes after the callback has finished.
    /// </summary>
    private async Task ShowDiagnosticAsync(CancellationToken cancellationToken = default)
    {
        CurrentScreenId = SetupScreenId.Diagnostic;
        var setupGuideUrl = BackendUrlResolver.SetupGuideUrlFor(_resolvedBackendUrl);
        var viewModel = new DiagnosticViewModel(
            _diagnosticService,
            _configStore,
            SessionState,
            _progressStore,
            _logger,
            setupGuideUrl,
            completeAction: async () =>
            {
                if (_completedCallback is not null)
                {
                    await _completedCallback();
                }

                Completed?.Invoke(this, EventArgs.Empty);
            });
        CurrentViewModel = viewModel;
        // Awaited so that StartAsync, when resuming at diagnostics, returns only after the
        // diagnostic view model has initialized.
        await viewModel.InitializeAsync(cancellationToken);
    }
}
