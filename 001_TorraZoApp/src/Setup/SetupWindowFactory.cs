/*
 * Holds the services and settings the setup wizard needs, and builds a new wizard window from them
 * on each Create call. Every window gets its own SetupWizardViewModel. Session state, culture
 * handling and localization therefore fall back to that view model's defaults and are not shared
 * here. The optional completion callback is passed through to the view model, which awaits it
 * before the window closes.
 */
using System;
using System.Threading.Tasks;
using TorraZo.Core.Configuration;
using TorraZo.Core.Credentials;
using TorraZo.Core.Logging;
using TorraZo.Core.Network;
using TorraZo.Core.Time;

namespace TorraZo.App.Setup;

internal sealed class SetupWindowFactory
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
    /// <summary>
    /// Passed on unchanged; the view model derives the dashboard and setup guide URLs from it.
    /// </summary>
    private readonly string _resolvedBackendUrl;
    private readonly string? _initialLanguageTag;

    public SetupWindowFactory(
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
        string? initialLanguageTag = null)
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
        _initialLanguageTag = initialLanguageTag;
    }

    /// <summary>
    /// Each call creates a separate window and view model, and closing that window disposes its
    /// view model. Every window built gets the same initial language tag.
    /// </summary>
    public SetupWindow Create(Func<Task>? completedCallback = null)
    {
        return new SetupWindow(new SetupWizardViewModel(
            _apiClient,
            _credentialStore,
            _adapterEnumerator,
            _diagnosticService,
            _configStore,
            _progressStore,
            _emailPrefillProvider,
            _computerNameProvider,
            _clock,
            _logger,
            _resolvedBackendUrl,
            completedCallback: completedCallback,
            initialLanguageTag: _initialLanguageTag));
    }
}
