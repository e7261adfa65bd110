/*
 * Starts the WPF process and picks one mode from the command-line arguments: a UI-test window or
 * screenshot, a headless adapter or i18n diagnostic, a one-shot update check, a CI headless
 * activation, or the normal resident agent. Each special mode returns early, before the autostart
 * migration and the single-instance lease that the normal path takes. The normal path builds
 * logging, resolves the backend URL, and wires stores, clients, runtime and diagnostics into an
 * AgentHost. That host starts at once when setup is complete, or when the setup wizard finishes.
 * The fields set during startup are released in OnExit, which bounds host disposal and then forces
 * the process to exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TorraZo.App.CiHeadless;
using TorraZo.App.Diagnostic;
using TorraZo.App.Host;
using TorraZo.App.Localization;
using TorraZo.App.Platform.Windows;
using TorraZo.App.Settings;
using TorraZo.App.Setup;
using TorraZo.App.Tray;
using TorraZo.App.UiTesting;
using TorraZo.App.Updater;
using TorraZo.Core.Api;
using TorraZo.Core.CiHeadless;
using TorraZo.Core.Configuration;
using TorraZo.Core.Diagnostics;
using TorraZo.Core.IO;
using TorraZo.Core.Logging;
using TorraZo.Core.Network;
using TorraZo.Core.Networking;
using TorraZo.Core.Runtime;
using TorraZo.Core.Time;

namespace TorraZo.App;

public partial class App : Application
{
    /// <summary>
    /// Lease from SingleInstanceGuard, set only by the update-check and normal agent paths and
    /// disposed in OnExit; it stays null in the other modes.
    /// </summary>
    private IDisposable? _singleInstanceLease;
    /// <summary>
    /// Built only near the end of the normal agent path, so OnExit must tolerate null in every
    /// other mode.
    /// </summary>
    private AgentHost? _host;
    private TextWriter? _logWriter;
    /// <summary>
    /// Starts as a bootstrap file logger so render faults raised before the full pipeline exists
    /// are still recorded; OnStartup swaps in the redacting, error-tracking logger once it is
    /// built.
    /// </summary>
    private ILogger _renderFaultLogger = new BootstrapAgentLogger(AppPaths.AgentLogPath);
    /// <summary>
    /// Kept from the very first startup step so its decision can be logged as telemetry later, once
    /// the full logger exists.
    /// </summary>
    private RenderProbeResult? _renderProbe;

    /// <summary>
    /// Async so the startup path can await the autostart migration, the
    /// update check and the host start on the UI thread.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Writes to the same agent log path that the rolling file writer uses later, so early
        // entries land in one file.
        var startupLogger = new BootstrapAgentLogger(AppPaths.AgentLogPath);
        // Runs before any window is created, so a switch to software rendering applies to every
        // window this process shows.
        _renderProbe = RenderFallback.DetectAndForceSoftwareIfNeeded(startupLogger);

        // Subscribed before any window is shown, so render exceptions from test windows and the
        // setup wizard reach RenderFallback too.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        base.OnStartup(e);

        // The culture is set before the test window is built, so its strings resolve in the
        // requested locale.
        if (UiTestScreenshot.TryParseLocale(e.Args, out var localeTag))
        {
            LocalizationManager.Instance.SetCulture(localeTag);
            UiTestScreenshot.RequestedLocaleTag = localeTag;
        }

        // UI-test mode skips everything after this block: no lease, no migration, no host.
        if (UiTestWindowFactory.TryCreate(e.Args, out var testWindow))
        {
            MainWindow = testWindow;
            RenderFallback.WireFirstFrameSignal(testWindow, startupLogger);

            if (UiTestScreenshot.TryParseOutPath(e.Args, out var shotOut))
            {
                // Explicit shutdown keeps the process alive while the capture runs; Shutdown is
                // handed over as the callback that ends the app once the PNG is written.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                UiTestScreenshot.CaptureToPng(
                    testWindow,
                    shotOut,
                    Shutdown,
                    UiTestScreenshot.ParseScale(e.Args));
            }
            else
            {
                // Interactive test run: closing the test window ends the process.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                testWindow.Show();
            }

            return;
        }

        // Headless adapter diagnostic for CI.
        // Runs before singleton/migration so it never disturbs the resident
        // agent.
        if (Diagnostic.DiagnoseAdaptersCommandLine.TryParse(e.Args, out var diagnosePath))
        {
            // No window exists in this mode, so shutdown must be explicit. A null path means
            // output goes to the parent console instead of a file.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            TextWriter writer = diagnosePath is null
                ? ParentConsoleStream.OpenForOutput()
                : new StreamWriter(diagnosePath, append: false) { AutoFlush = true };
            try
            {
                AdapterDiagnostic.Run(new NicEnumeratorWindows(), writer);
                Shutdown();
            }
            finally
            {
                // Disposed in finally, so the output file is closed even when the diagnostic
                // throws.
                writer.Dispose();
            }

            return;
        }

        // Headless i18n diagnostic for CI.
        if (Diagnostic.DiagnoseI18nCommandLine.TryParse(e.Args, out var i18nPath))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            TextWriter writer = i18nPath is null
                ? ParentConsoleStream.OpenForOutput()
                : new StreamWriter(i18nPath, append: false) { AutoFlush = true };
            try
            {
                I18nDiagnostic.Run(writer);
                Shutdown();
            }
            finally
            {
                writer.Dispose();
            }

            return;
        }

        // The one-shot update check takes the same lease as the resident agent before it checks
        // and possibly installs, then exits.
        if (UpdateCommandLine.TryParseCheckUpdateNow(e.Args))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _singleInstanceLease = SingleInstanceGuard.Acquire();
            // ConfigureAwait(true) resumes on the UI thread, which the Shutdown call after the
            // await needs because it is an Application member.
            await CheckForUpdateNowAsync().ConfigureAwait(true);
            Shutdown();
            return;
        }

        // Headless activation for CI. Runs BEFORE the single-instance
        // check + migration shim so it cannot disturb a resident agent's
        // credentials or duplicate work — we take our own mutex and exit.
        var ciHeadlessResult = CiHeadlessCommandLine.TryParse(e.Args, out var ciHeadlessOptions, out var ciHeadlessParseError);
        // Bad CI arguments: the parse error goes to stderr and the process exits with InvalidArgs
        // (2), before any lease or migration.
        if (ciHeadlessResult == CiHeadlessParseResult.Invalid)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Console.Error.WriteLine($"[ci-headless] {ciHeadlessParseError}");
            Shutdown(CiHeadlessExitCodes.InvalidArgs);
            return;
        }
        if (ciHeadlessResult == CiHeadlessParseResult.Valid)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The null-forgiving operator relies on TryParse filling the options whenever it
            // returns Valid. RunCiHeadlessAsync calls Shutdown itself with its own exit code.
            await RunCiHeadlessAsync(ciHeadlessOptions!).ConfigureAwait(true);
            return;
        }

        // Runs before the lease is taken. The helper logs and swallows every exception, so a
        // failed migration never blocks startup.
        await MigrateDualChannelAutostartAsync(
            PackageIdentity.IsPackaged,
            new BootstrapAgentLogger(AppPaths.AgentLogPath)).ConfigureAwait(true);

        _singleInstanceLease = SingleInstanceGuard.Acquire();

        // From here on we are the sole agent.
        Directory.CreateDirectory(AppPaths.AppDirectory);
        // One clock instance is shared by every component built below.
        var clock = new SystemClock();

        // Every log line goes both to the rolling agent log file and to standard output.
        _logWriter = new CompositeTextWriter(
            new RollingFileTextWriter(AppPaths.AgentLogPath),
            Console.Out);

        // Resolve the version string once and reuse it.
        var assemblyVersion = typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // The normalized version is computed once and reused by the error tracker, the startup log
        // entry, the WebSocket headers and the diagnostics bundle.
        var agentVersionString = AgentVersionNormalizer.Normalize(assemblyVersion);
        var lastErrorTracker = new LastErrorTracker(agentVersionString, clock);
        var telemetryAggregator = new AgentTelemetryAggregator(lastErrorTracker);

        // rawLogger only redacts. It is also given to ApiClient and used for the config-absent
        // warning, so those entries bypass the last-error tracker that the wrapping logger feeds.
        var rawLogger = new RedactingLogger(_logWriter);
        var logger = new LastErrorTrackingLogger(rawLogger, lastErrorTracker);
        var configStore = new ConfigStore(AppPaths.ConfigPath, clock, logger: logger);
        var persistedConfig = configStore.Load();
        // The loaded config and the file's existence are taken separately. The guard below uses
        // both to decide which persisted URL counts.
        var configExists = configStore.Exists();
        BackendUrlResolution backend;
        try
        {
            // Candidates are passed as the command-line override, then the WOV_BACKEND_URL
            // variable, then the persisted URL filtered by the activation guard; the resolver
            // reports which source won.
            backend = BackendUrlResolver.ResolveDetailed(
                // Raw argv: no argv[0] assumption.
                BackendUrlResolver.ExtractCommandLineOverride(e.Args),
                Environment.GetEnvironmentVariable("WOV_BACKEND_URL"),
                // Independent loaded config, not the activation-derived
                // file flag.
                BackendUrlActivationGuard.EffectivePersistedBackendUrl(
                    configExists,
                    persistedConfig.BackendUrl));
        }
        catch (ArgumentException ex)
        {
            // An invalid URL shows a localized error dialog and ends the process with exit code 1,
            // before any network client or host is built.
            MessageBox.Show(
                string.Format(CultureInfo.CurrentCulture, Strings.Get("BackendUrl_Error_Body"), ex.Message),
                Strings.Get("BackendUrl_Error_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        var resolvedBackendUrl = backend.Url;
        // Warns only when the guard reports that the config file is absent and the URL fell
        // through to the production default.
        if (BackendUrlActivationGuard.ShouldWarnConfigAbsentProdDefault(backend.Source, configExists))
        {
            rawLogger.Log(
                LogLevel.Warn,
                "backend_url_config_absent_using_prod_default",
                new { path = AppPaths.ConfigPath, backend_url = resolvedBackendUrl, backend_url_source = BackendUrlSourceWire.Name(backend.Source) });
        }
        // Writes the resolved URL back to the config store; the in-memory copy on the next line
        // carries the same URL either way.
        BackendUrlPersister.PersistResolvedUrl(configStore, persistedConfig, resolvedBackendUrl);
        // The with-expression makes a copy with BackendUrl replaced and leaves persistedConfig
        // unchanged.
        var config = persistedConfig with { BackendUrl = resolvedBackendUrl };
        // The culture is applied from the stored preference before any window is created; the
        // value it returns is logged as the startup language.
        var startupCulture = TorraZo.App.Localization.StartupCulture.ApplyFromPreference(config.PreferredLanguage);

        var progressStore = new JsonSetupProgressStore(AppPaths.SetupProgressPath, clock);
        var credentialStore = new CredentialStoreWindows(logger);
        var backendOutcomes = new BackendOutcomeRingBuffer(clock);
        var adapterEnumerator = new NicEnumeratorWindows(logger, telemetryAggregator);
        var lanTopologyProvider = new WindowsLanTopologyProvider(logger);
        var diagnosticsService = new WindowsDiagnosticService();
        var emailPrefillProvider = new WindowsEmailPrefillProvider();
        var computerNameProvider = new WindowsComputerNameProvider();
        // The API client is rooted at the resolved backend. The update client has no base address
        // and is passed to the GitHub release client and the asset downloader.
        var httpClient = new HttpClient { BaseAddress = new Uri(config.BackendUrl) };
        var updateHttpClient = new HttpClient();

        var apiClient = new ApiClient(httpClient,
            logger: rawLogger,
            outcomes: backendOutcomes);
        logger.Log(LogLevel.Info, "agent_started", new
        {
            version = agentVersionString,
            pid = Environment.ProcessId,
            backend_url = resolvedBackendUrl,
            backend_url_source = BackendUrlSourceWire.Name(backend.Source),
            language = startupCulture,
        });

        // Make the render-fallback class of failure visible
        // in the log.
        this._renderFaultLogger = logger;
        // The probe result is logged here instead of at the top of startup because only now does
        // the full logger exist.
        if (_renderProbe is not null)
        {
            RenderFallback.EmitDecisionTelemetry(logger, _renderProbe.Decision, _renderProbe.Environment);
        }

        // The URL provider and the header provider are both invoked lazily by the client. Headers
        // are rebuilt from live config and credentials on each call rather than fixed at startup.
        var wsClient = new WebSocketClient(
            urlProvider: () => WebSocketUrlBuilder.Build(config.BackendUrl),
            transportFactory: () => new ClientWebSocketTransport(),
            clock: clock,
            onProviderError: ex => logger.Log(LogLevel.Warn, "ws_url_provider_error", new { error = ex.GetType().Name }),
            onHandlerError: ex => logger.Log(LogLevel.Warn, "ws_receive_handler_error", new { error = ex.GetType().Name }),
            extraHeadersProvider: () =>
            {
                // WebSocket upgrade authenticates with the DEVICE token,
                // not the session token.
                var liveConfig = configStore.Load();
                // Config is reloaded on every call, so a device registered by setup after launch
                // is picked up without a restart.
                var deviceId = liveConfig.DeviceId;
                var deviceToken = credentialStore.Get("device_token");
                // A missing device id or token throws NoCredentialsException instead of connecting
                // without credentials.
                if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(deviceToken))
                {
                    throw new NoCredentialsException(
                        "Agent has no credentials: setup is incomplete or token was cleared. WebSocket connect skipped; backing off until credentials appear.");
                }
                // Uses an ordinal key comparer, so later assignments with the same exact key
                // replace earlier values.
                var headers = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["X-Device-Token"] = deviceToken,
                    ["X-Device-Id"] = deviceId,
                };
                // Install channel header.
                try
                {
                    headers["X-Install-Channel"] = InstallChannelHeader.Resolve(PackageIdentity.IsPackaged);
                }
                catch (Win32Exception ex)
                {
                    // A failed install-channel probe is logged and the header is left out; the
                    // connection attempt still goes ahead.
                    logger.Log(LogLevel.Warn, "install_channel_probe_failed", new { error = ex.GetType().Name });
                }
                // Host facts probes for the selected adapter.
                AdapterKind? selectedKind = null;
                bool? selectedWakeCapable = null;
                try
                {
                    // The selected MAC is matched case-insensitively against the enumerated
                    // adapters. No selection or no match leaves both facts null.
                    var selectedMac = liveConfig.SelectedAdapterMac;
                    if (!string.IsNullOrWhiteSpace(selectedMac))
                    {
                        var selectedAdapter = adapterEnumerator.Enumerate().FirstOrDefault(adapter =>
                            string.Equals(adapter.MacAddress, selectedMac, StringComparison.OrdinalIgnoreCase));
                        if (selectedAdapter is not null)
                        {
                            selectedKind = selectedAdapter.Kind;
                            selectedWakeCapable = selectedAdapter.IsWakeCapable;
                        }
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // Only these two enumeration exception types are caught here; any other
                    // exception escapes the header provider.
                    logger.Log(LogLevel.Warn, "host_facts_nic_probe_failed",
                        new { error = ex.GetType().Name });
                }
                catch (System.Net.NetworkInformation.NetworkInformationException ex)
                {
                    logger.Log(LogLevel.Warn, "host_facts_nic_probe_failed",
                        new { error = ex.GetType().Name });
                }

                // Null facts are passed through when no adapter was selected or matched.
                HostFactsHeader.Apply(headers, selectedKind, selectedWakeCapable);
                // The topology may be null, in which case the null-conditional accesses below pass
                // null broadcast IP and prefix length.
                var lanTopology = lanTopologyProvider.Resolve(liveConfig.SelectedAdapterMac);

                foreach (var kv in RelayConnectHeaders.Build(new RelayConnectSignals(
                             liveConfig.RelayEnabled,
                             agentVersionString,
                             lanTopology?.BroadcastIp,
                             lanTopology?.PrefixLength)))
                {
                    // Relay headers are copied last, so one with the same key as an earlier header
                    // replaces it.
                    headers[kv.Key] = kv.Value;
                }

                return headers;
            });

        // The session token is read from the credential store on each push, not captured once.
        var nicHealthMonitor = new NicHealthMonitor(
            adapterEnumerator,
            new WakeTargetPushClient(apiClient, sessionTokenProvider: () => credentialStore.Get("session_token")),
            new ConfigStoreWakeTargetGateway(configStore),
            clock,
            logger,
            new NetworkChangeNotifier());

        // Persistent replay cache for control:wake nonces.
        var replayCache = new PersistentReplayCache(
            AppPaths.RelayReplayCachePath,
            new RealFileSystem(),
            clock,
            RuntimeOptions.Default.DedupeTtl,
            RuntimeOptions.Default.DedupeMaxEntries);

        // runtimeOptions is passed as null, while the replay cache above is sized from
        // RuntimeOptions.Default.
        var runtime = new AgentRuntime(
            apiClient: apiClient,
            wsClient: wsClient,
            credentialStore: credentialStore,
            networkAdapterEnumerator: adapterEnumerator,
            shutdownExecutor: new ShutdownExecutorWindows(),
            configStore: configStore,
            clock: clock,
            logger: logger,
            runtimeOptions: null,
            telemetryProvider: telemetryAggregator,
            backendOutcomes: backendOutcomes,
            nicHealthMonitor: nicHealthMonitor,
            wolEmitter: new UdpWolEmitter(logger: logger),
            replayCache: replayCache);

        // Bundles are written under a TorraZo folder in the user's temp directory.
        var diagnosticsCollector = new DiagnosticsCollector(
            adapterEnumerator,
            diagnosticsService,
            backendOutcomes,
            new DiagnosticsCollectorOptions(
                AgentLogPath: AppPaths.AgentLogPath,
                OutputDirectory: Path.Combine(Path.GetTempPath(), "TorraZo"),
                AgentVersion: agentVersionString,
                OsDescription: RuntimeInformation.OSDescription),
            clock,
            // Resolve tokens at finalize time so a successful setup completes
            // the payload even if credentials were written after tray launch.
            secretsProvider: () =>
            {
                // Holds between zero and two tokens; missing or empty values are skipped.
                var tokens = new List<string>(2);
                foreach (var name in new[] { "session_token", "device_token" })
                {
                    var v = credentialStore.Get(name);
                    if (!string.IsNullOrEmpty(v)) tokens.Add(v);
                }

                return tokens;
            },
            stateProvider: () =>
            {
                // Reads live config and the runtime's current state each time it is called; the
                // runtime is captured by the closure.
                var liveConfig = configStore.Load();
                return new DiagnosticsStateSnapshot(
                    DeviceId: liveConfig.DeviceId,
                    SelectedAdapterMac: liveConfig.SelectedAdapterMac,
                    DesiredAdapterVersion: liveConfig.DesiredAdapterVersion,
                    SetupComplete: liveConfig.SetupComplete,
                    ConnectionState: runtime.CurrentState.ToString(),
                    BackendUrl: resolvedBackendUrl);
            });
        var diagnosticsUploader = new DiagnosticsUploader(apiClient);
        // The last argument is the user's desktop folder path.
        var diagnosticsExporter = new DiagnosticsExporter(
            diagnosticsCollector,
            diagnosticsUploader,
            credentialStore,
            logger,
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));

        var setupFactory = new SetupWindowFactory(
            new SetupApiClient(apiClient),
            credentialStore,
            adapterEnumerator,
            diagnosticsService,
            configStore,
            progressStore,
            emailPrefillProvider,
            computerNameProvider,
            clock,
            logger,
            resolvedBackendUrl: resolvedBackendUrl);
        // One runtime client is shared by the relay election coordinator and the host.
        var agentRuntimeClient = new AgentRuntimeClient(runtime);
        var relayElectionCoordinator = new TorraZo.App.Settings.RelayElectionCoordinator(
            apiClient,
            credentialStore,
            configStore,
            agentRuntimeClient,
            logger);

        // The update service receives configStore.Load as its config provider, so the config is
        // reread on demand, and it is told whether a runtime shutdown is in flight.
        _host = new AgentHost(
            runtime: agentRuntimeClient,
            tray: new TrayIcon(logger),
            setupLauncher: new SetupFlowLauncher(setupFactory, progressStore, clock),
            settingsWindowService: new SettingsWindowService(),
            accountDeletedDialogService: new AccountDeletedDialogService(),
            stateResetter: new AgentStateResetter(credentialStore, configStore, progressStore, logger),
            configStore: configStore,
            externalActions: new ShellExternalActions(),
            diagnosticsExporter: diagnosticsExporter,
            autostartRegistration: BuildAutostartRegistration(PackageIdentity.IsPackaged),
            updateService: BuildAutoUpdateService(
                updateHttpClient,
                clock,
                logger,
                configStore.Load,
                () => runtime.IsShutdownInFlight),
            dispatcher: new WpfUiDispatcher(),
            appLifetime: new WpfAppLifetime(),
            logger: logger,
            versionText: GetVersionText(),
            relayElectionCoordinator: relayElectionCoordinator);

        // Setup state is taken from the loaded config at startup.
        if (config.SetupComplete)
        {
            // Agent is armed; keep UI minimal. Tray icon shows state.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // With no visible window, shutdown must be explicit or the process would have nothing
            // keeping it alive; the tray carries the UI.
            await _host.StartAsync(CancellationToken.None).ConfigureAwait(true);
        }
        else
        {
            // First run: show the wizard as the single visible surface.
            var setupWindow = setupFactory.Create(async () =>
            {
                // On wizard completion the mode turns explicit and MainWindow is cleared before
                // the host starts, so closing the wizard afterwards does not end the process.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                MainWindow = null;
                await _host!.StartAsync(CancellationToken.None);
            });
            // Until completion this path leaves ShutdownMode at its WPF default, so closing the
            // wizard early ends the app.
            MainWindow = setupWindow;
            RenderFallback.WireFirstFrameSignal(setupWindow, logger);
            setupWindow.Show();
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marked handled only when RenderFallback claims the exception; it shows RenderErrorWindow
        // through the callback. Any other exception keeps the default unhandled behavior.
        if (RenderFallback.HandleDispatcherUnhandledException(
                e.Exception,
                _renderFaultLogger,
                (_, _) => new RenderErrorWindow().Show()))
        {
            e.Handled = true;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            try
            {
                // Runs on the thread pool, so DisposeAsync continuations do not try to resume on
                // the UI thread that Wait is blocking.
                var disposeTask = Task.Run(async () =>
                {
                    if (_host is not null)
                    {
                        await _host.DisposeAsync();
                    }
                });
                // Waits at most five seconds for disposal and then moves on, so a hung host cannot
                // block exit.
                if (!disposeTask.Wait(TimeSpan.FromSeconds(5)))
                {
                    // Observe a late fault so it never surfaces as unobserved.
                    _ = disposeTask.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch
            {
                // Best-effort host shutdown; exit proceeds regardless.
            }

            // Disposed after the host, so log lines written during host shutdown still reach the
            // file. The lease is released last.
            _logWriter?.Dispose();
            _singleInstanceLease?.Dispose();
            base.OnExit(e);
        }
        finally
        {
            // Runs even if cleanup threw, and ends the process with the application's exit code
            // whatever threads are still alive.
            Environment.Exit(e.ApplicationExitCode);
        }
    }

    private static string GetVersionText()
    {
        // Uses the first three version components, for example 1.4.2, or 0.0.0 when the assembly
        // has no version; the number is placed into a localized format string.
        var version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        return string.Format(CultureInfo.CurrentCulture, Strings.Get("Common_Version"), version);
    }

    /// <summary>
    /// Packaged installs use a startup task; unpacked installs use the Windows autostart
    /// registration.
    /// </summary>
    internal static IAutostartRegistration BuildAutostartRegistration(bool isPackaged) =>
        isPackaged
            ? new StartupTaskAutostartRegistration()
            : new WindowsAutostartRegistration();

    private static async Task MigrateDualChannelAutostartAsync(bool isPackaged, ILogger logger)
    {
        try
        {
            await DualChannelAutostartMigration.MigrateAsync(
                isPackaged,
                new PackagedRunKeyAutostart());
        }
        catch (Exception ex)
        {
            // Logs the exception type, message and, for Win32 errors, the native code; nothing is
            // rethrown, so startup continues.
            logger.Log(LogLevel.Warn, "dual_channel_autostart_migration_failed", new
            {
                isPackaged,
                error = ex.GetType().Name,
                message = ex.Message,
                native_error = ex is Win32Exception win32 ? (int?)win32.NativeErrorCode : null,
            });
        }
    }

    /// <summary>
    /// Process exit codes returned in CI headless mode; InvalidArgs is also used when the backend
    /// URL is rejected.
    /// </summary>
    internal static class CiHeadlessExitCodes
    {
        public const int Success = 0;
        public const int InvalidArgs = 2;
        public const int NoNetworkAdapter = 3;
        public const int ActivationRejected = 4;
        public const int PersistenceFailed = 5;
        public const int AlreadyRunning = 6;
        public const int Unexpected = 1;
    }

    /// <summary>
    /// Run activation only in `--ci-headless` mode, then exit
    /// cleanly. Checks the per-user tray-instance mutex first and refuses
    /// to run when the resident agent is already alive — otherwise the
    /// activation POST and the credential store write would race the
    /// daemon's own config / cred-store I/O.
    /// </summary>
    private async Task RunCiHeadlessAsync(CiHeadlessOptions options)
    {
        Directory.CreateDirectory(AppPaths.AppDirectory);

        // The SID of the current Windows identity, or "unknown" when it has none.
        var userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "unknown";
        // One name per user SID in the Global namespace. A missing SID falls back to "unknown", so
        // all such users share one name. If another process holds the mutex, instanceMutexAcquired is
        // false and the run refuses.
        var instanceMutex = new Mutex(initiallyOwned: true, name: "Global\\TorraZo.App." + userSid, out bool instanceMutexAcquired);
        try
        {
            if (!instanceMutexAcquired)
            {
                Console.Error.WriteLine(
                    "[ci-headless] TorraZo is already running on this machine. " +
                    "Refusing to run --ci-headless concurrently — would race the " +
                    "resident daemon's config and credential I/O.");
                Shutdown(CiHeadlessExitCodes.AlreadyRunning);
                return;
            }

            // URL precedence shared with the normal launch path (single source of truth).
            BackendUrlResolution ciBackend;
            try
            {
                // Persisted config is passed as null, so CI mode resolves only from the option and
                // the environment variable.
                ciBackend = BackendUrlResolver.ResolveDetailed(
                    options.BackendUrl,
                    Environment.GetEnvironmentVariable("WOV_BACKEND_URL"),
                    null);
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine($"[ci-headless] Backend URL rejected: {ex.Message}");
                Shutdown(CiHeadlessExitCodes.InvalidArgs);
                return;
            }

            // Returns a message when the URL came from the compiled default. CI mode then exits
            // with InvalidArgs, so it only activates against a backend named through the option or
            // the environment variable.
            var ciGuard = BackendUrlActivationGuard.RejectCompiledDefault(ciBackend.Source, "--ci-headless");
            if (ciGuard is not null)
            {
                Console.Error.WriteLine($"[ci-headless] {ciGuard}");
                Shutdown(CiHeadlessExitCodes.InvalidArgs);
                return;
            }

            var backendUrl = ciBackend.Url;

            // An explicit MAC wins. Otherwise the first Ethernet or WiFi adapter in enumeration
            // order is used.
            var macAddress = options.MacAddress;
            if (string.IsNullOrWhiteSpace(macAddress))
            {
                // Reuse the same NIC enumerator the production wizard uses.
                var enumerator = new NicEnumeratorWindows();
                var chosen = enumerator.Enumerate()
                    .FirstOrDefault(a => a.Kind is AdapterKind.Ethernet or AdapterKind.WiFi);
                if (chosen is null)
                {
                    Console.Error.WriteLine(
                        "[ci-headless] No Ethernet or WiFi adapter found. " +
                        "Pass --mac-address explicitly. (Virtual / VPN / loopback adapters " +
                        "are deliberately excluded from auto-selection.)");
                    Shutdown(CiHeadlessExitCodes.NoNetworkAdapter);
                    return;
                }
                macAddress = chosen.MacAddress;
            }

            var computerName = Environment.MachineName;

            var clock = new SystemClock();
            // Unlike the normal path, these stores and the ApiClient below get no logger.
            var configStore = new ConfigStore(AppPaths.ConfigPath, clock);
            var credentialStore = new CredentialStoreWindows();

            // Local HttpClient + ApiClient + activator. We deliberately do NOT
            // construct the runtime / WebSocket / adapter polling here — the
            // activator commits creds and immediately exits.
            using var httpClient = new HttpClient
            {
                BaseAddress = new Uri(backendUrl),
                Timeout = TimeSpan.FromSeconds(30),
            };
            var apiClient = new ApiClient(httpClient);
            var activator = new CiHeadlessActivator(apiClient, credentialStore, configStore);

            try
            {
                await activator.RunAsync(
                    options.Email,
                    options.ActivationCode,
                    computerName,
                    macAddress,
                    backendUrl,
                    CancellationToken.None);

                Shutdown(CiHeadlessExitCodes.Success);
            }
            catch (Exception ex) when (ex is InvalidActivationCodeException
                or ExpiredActivationCodeException
                or UnauthorizedException
                or RateLimitException
                or SubscriptionRequiredException
                or DeviceLimitReachedException
                or ApiException
                or HttpRequestException
                or TaskCanceledException)
            {
                Console.Error.WriteLine($"[ci-headless] Activation failed: {ex.Message}");
                Shutdown(CiHeadlessExitCodes.ActivationRejected);
            }
            catch (Exception ex) when (ex is Win32Exception or IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"[ci-headless] Persistence failed: {ex.Message}");
                Shutdown(CiHeadlessExitCodes.PersistenceFailed);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[ci-headless] Unexpected failure: {ex.GetType().Name}: {ex.Message}");
                Shutdown(CiHeadlessExitCodes.Unexpected);
            }
        }
        finally
        {
            // Disposed on every path, including the refusal when another process holds the mutex.
            instanceMutex?.Dispose();
        }
    }

    private static async Task CheckForUpdateNowAsync()
    {
        Directory.CreateDirectory(AppPaths.AppDirectory);
        var clock = new SystemClock();
        using var httpClient = new HttpClient();
        // Logs only to stderr. No config provider is passed, so this updater gets neither a silent
        // installer nor a breadcrumb store.
        var logger = new RedactingLogger(Console.Error);
        await using var updater = BuildAutoUpdateService(httpClient, clock, logger);
        await updater.CheckOnceAsync(CancellationToken.None);
        // Installs only when the single check reports an available update; otherwise it returns
        // and the caller shuts down.
        if (updater.Current.Status == UpdateAvailability.UpdateAvailable)
        {
            await updater.InstallAvailableUpdateAsync(CancellationToken.None);
        }
    }

    internal static IAutoUpdateService BuildAutoUpdateService(
        HttpClient httpClient,
        IClock clock,
        ILogger logger,
        Func<AgentConfig>? configProvider = null,
        Func<bool>? shutdownInFlightProvider = null,
        bool? isSelfUpdaterEnabled = null)
    {
        // An explicit flag overrides the policy. When updating is disabled, a stub service is
        // returned and no HTTP-backed parts are built.
        if (!(isSelfUpdaterEnabled ?? SelfUpdatePolicy.IsSelfUpdaterEnabled))
        {
            return new DisabledAutoUpdateService();
        }

        // The running assembly version, or 0.0.0 when absent, is given to the production options.
        var options = AutoUpdateOptions.Production(typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0));
        // The silent installer and breadcrumb store are built only when a config provider is
        // supplied, as the resident host does; the one-shot check passes none.
        var silentInstaller = configProvider is null
            ? null
            : new SilentUpdateInstaller(new MsiExecRunner(), clock);
        IUpdateBreadcrumbStore? breadcrumbStore = configProvider is null
            ? null
            : new FileUpdateBreadcrumbStore(logger);
        return new AutoUpdateService(
            new GitHubReleaseClient(httpClient),
            new HttpUpdateAssetDownloader(httpClient),
            new MsiUpdateInstallerLauncher(),
            clock,
            logger,
            options,
            configProvider,
            silentInstaller,
            breadcrumbStore,
            shutdownInFlightProvider);
    }

}
