/*
 * Runs the setup preflight checks for the adapter chosen earlier, and then finishes the wizard.
 * InitializeAsync reads the adapter name and alias from the shared session state, has
 * IDiagnosticService evaluate them, and wraps each result in a DiagnosticCheckViewModel. FixAsync
 * attempts one fix and then re-evaluates every check. ContinueAsync marks the stored config
 * complete, logs, deletes the resume file and awaits the completion callback. This view model owns
 * its check items, so replacing Checks or disposing it disposes the old ones.
 */
using TorraZo.App.Localization;
using TorraZo.Core;
using TorraZo.Core.Configuration;
using TorraZo.Core.Logging;

namespace TorraZo.App.Setup.ViewModels;

internal sealed class DiagnosticViewModel : ObservableObject, IDisposable
{
    private readonly IDiagnosticService _diagnosticService;
    private readonly ConfigStore _configStore;
    private readonly SetupSessionState _sessionState;
    private readonly ISetupProgressStore _progressStore;
    private readonly ILogger _logger;
    private readonly Func<Task> _completeAction;
    private readonly LocalizationManager _localization;
    private bool _disposed;

    // Bumped at the start of every InitializeAsync / FixAsync / Dispose.
    // Continuations capture the value at their start and bail before
    // assigning Checks or IsLoading if a newer run has begun — preventing
    // an orphaned continuation from clobbering fresher state.
    private int _runGeneration;

    private static string AdapterNotSelectedTitle =>
        Strings.Get("Diagnostic_AdapterNotSelected_Title");

    private static string AdapterNotSelectedDetail =>
        Strings.Get("Diagnostic_AdapterNotSelected_Detail");

    // Initialized to a static empty so the property never returns null, even
    // briefly between VM construction and the first InitializeAsync response.
    private IReadOnlyList<DiagnosticCheckViewModel> _checks = Array.Empty<DiagnosticCheckViewModel>();
    /// <summary>
    /// Starts true, so the continue text reads as the fallback until the first run finishes.
    /// </summary>
    private bool _isLoading = true;

    public DiagnosticViewModel(
        IDiagnosticService diagnosticService,
        ConfigStore configStore,
        SetupSessionState sessionState,
        ISetupProgressStore progressStore,
        ILogger logger,
        string setupGuideUrl,
        Func<Task> completeAction,
        LocalizationManager? localization = null)
    {
        _diagnosticService = diagnosticService;
        _configStore = configStore;
        _sessionState = sessionState;
        _progressStore = progressStore;
        _logger = logger;
        SetupGuideUrl = setupGuideUrl;
        _completeAction = completeAction;
        _localization = localization ?? LocalizationManager.Instance;
        _localization.CultureChanged += OnCultureChanged;
    }

    public string SetupGuideUrl { get; }

    public IReadOnlyList<DiagnosticCheckViewModel> Checks
    {
        get => _checks;
        private set
        {
            // The old list is captured before SetProperty overwrites it. Its items are disposed
            // only when the reference actually changes, which unsubscribes them from
            // CultureChanged.
            var previous = _checks;
            if (SetProperty(ref _checks, value))
            {
                foreach (DiagnosticCheckViewModel previousCheck in previous)
                {
                    previousCheck.Dispose();
                }

                OnPropertyChanged(nameof(ContinueButtonText));
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value))
            {
                OnPropertyChanged(nameof(IsLoaded));
                OnPropertyChanged(nameof(ContinueButtonText));
            }
        }
    }

    public bool IsLoaded => !IsLoading;

    /// <summary>
    /// All returns true on an empty list, so a loaded screen with no checks shows the all-healthy
    /// text.
    /// </summary>
    public string ContinueButtonText =>
        !IsLoading && Checks.All(check => check.Status == DiagnosticCheckStatus.Healthy)
            ? Strings.Get("Diagnostic_Continue_AllHealthy")
            : Strings.Get("Diagnostic_Continue_Anyway");

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        int generation = ++_runGeneration;
        IsLoading = true;

        // A missing name becomes empty; the alias is passed through as it is.
        string description = _sessionState.SelectedAdapterName ?? string.Empty;
        string? alias = _sessionState.SelectedAdapterAlias;

        // Without an adapter name or alias there is nothing to evaluate;
        // show a warning row pointing back at adapter selection instead.
        if (string.IsNullOrWhiteSpace(description) && string.IsNullOrWhiteSpace(alias))
        {
            if (generation == _runGeneration)
            {
                // Both keys are supplied so the placeholder row re-translates on a culture change.
                // It reuses the WakeOnLanEnabled id.
                Checks = new[]
                {
                    new DiagnosticCheckViewModel(new DiagnosticCheckResult(
                        Id: DiagnosticCheckId.WakeOnLanEnabled,
                        Title: AdapterNotSelectedTitle,
                        Status: DiagnosticCheckStatus.Warning,
                        Detail: AdapterNotSelectedDetail,
                        CanFix: false,
                        TitleKey: "Diagnostic_AdapterNotSelected_Title",
                        DetailKey: "Diagnostic_AdapterNotSelected_Detail"), _localization),
                };

                IsLoading = false;
                _logger.Log(LogLevel.Info, "setup_preflight_skipped", new { reason = "adapter_unresolved" });
            }

            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so property changes are raised
            // there.
            IReadOnlyList<DiagnosticCheckResult> results =
                await _diagnosticService.EvaluateAsync(description, alias, cancellationToken).ConfigureAwait(true);

            if (generation != _runGeneration)
            {
                return;
            }

            Checks = results.Select(result => new DiagnosticCheckViewModel(result, _localization)).ToArray();

            // Logged only for a run that is still current.
            LogPreflightResult(results);
        }
        finally
        {
            // Clears loading on success, exception or cancellation alike, but only for the current
            // run. An exception still reaches the caller.
            if (generation == _runGeneration)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Emits the <c>setup_preflight</c> milestone after every evaluate.
    /// </summary>
    private void LogPreflightResult(IReadOnlyList<DiagnosticCheckResult> results)
    {
        // Warnings count as failures here, and an empty result reports all_passed as true.
        bool allHealthy = results.All(result => result.Status == DiagnosticCheckStatus.Healthy);
        int nonHealthy = results.Count(result => result.Status != DiagnosticCheckStatus.Healthy);

        _logger.Log(LogLevel.Info, "setup_preflight", new
        {
            all_passed = allHealthy,
            failed_count = nonHealthy,
            checks = results.Select(result => new { id = result.Id.ToString(), status = result.Status.ToString() }).ToArray(),
        });
    }

    /// <summary>
    /// Shares the generation counter with InitializeAsync, so a fix started during a load
    /// supersedes that load.
    /// </summary>
    public async Task FixAsync(DiagnosticCheckViewModel check, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(check);

        int generation = ++_runGeneration;
        IsLoading = true;

        string description = _sessionState.SelectedAdapterName ?? string.Empty;
        string? alias = _sessionState.SelectedAdapterAlias;

        try
        {
            // The returned value is not used; the re-evaluation below decides what is shown. If
            // this call throws, no re-evaluation happens.
            await _diagnosticService.TryFixAsync(check.Id, description, alias, cancellationToken).ConfigureAwait(true);

            // Re-evaluate so the UI shows the post-fix state of every check.
            IReadOnlyList<DiagnosticCheckResult> results =
                await _diagnosticService.EvaluateAsync(description, alias, cancellationToken).ConfigureAwait(true);

            if (generation != _runGeneration)
            {
                return;
            }

            // Unlike InitializeAsync, no preflight milestone is logged here.
            Checks = results.Select(result => new DiagnosticCheckViewModel(result, _localization)).ToArray();
        }
        finally
        {
            if (generation == _runGeneration)
            {
                IsLoading = false;
            }
        }
    }

    public async Task ContinueAsync(CancellationToken cancellationToken = default)
    {
        AgentConfig existingConfig = _configStore.Load();
        // The with copy keeps every other config field as loaded.
        _configStore.Save(existingConfig with
        {
            SetupComplete = true,
            SelectedAdapterMac = _sessionState.SelectedAdapterMac,
        });

        _logger.Log(LogLevel.Info, "setup_completed", new
        {
            all_checks_healthy = Checks.Count > 0 && Checks.All(check => check.Status == DiagnosticCheckStatus.Healthy),
            check_count = Checks.Count,
            unhealthy_count = Checks.Count(check => check.Status != DiagnosticCheckStatus.Healthy),
            adapter_mac_set = !string.IsNullOrEmpty(_sessionState.SelectedAdapterMac),
        });

        // Wizard is done. Drop the resume file so a future re-install does not
        // try to resume into the diagnostic screen with stale adapter context.
        _progressStore.Delete();

        // Awaited after the resume file is deleted, so a failing callback still leaves the config
        // saved and the file gone.
        await _completeAction().ConfigureAwait(true);
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(ContinueButtonText));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _localization.CultureChanged -= OnCultureChanged;

        // Bumping the generation makes any InitializeAsync / FixAsync
        // continuation still in flight bail instead of touching this
        // disposed instance.
        _runGeneration++;

        // Iterates the field directly, so no change notification is raised on a disposed instance.
        foreach (DiagnosticCheckViewModel check in _checks)
        {
            check.Dispose();
        }
    }
}
