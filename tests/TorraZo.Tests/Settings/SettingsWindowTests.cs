/*
 * Tests the settings window's behaviour through its view model. OpenAsync wires a real AgentHost,
 * RelayElectionCoordinator and AgentStateResetter around fakes: a runtime client that logs stop
 * and start calls, an HTTP handler, and one FakeShell standing in for every shell-side dependency.
 * It then builds the view model from the request the shell captured. The tests toggle settings,
 * raise runtime and update events, and compare the view model's texts with Strings in the current
 * culture. The collection attribute keeps these tests from running in parallel with others that
 * share the global UI culture.
 */
using System.Globalization;
using System.Net;
using TorraZo.App.Diagnostic;
using TorraZo.App.Host;
using TorraZo.App.Localization;
using TorraZo.App.Settings;
using TorraZo.App.Setup;
using TorraZo.App.Tray;
using TorraZo.App.Updater;
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Runtime;
using TorraZo.Core.Runtime.Events;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Settings;

/// <summary>
/// The settings window's jobs, through SettingsWindowViewModel fed by the SettingsWindowRequest that AgentHost
/// builds on "Open settings" (the window itself loads WPF, so the test does what its constructor does).
/// </summary>
[Collection(nameof(UiCultureCollection))]
public sealed class SettingsWindowTests : IDisposable
{
    /// <summary>
    /// The default election answer is elected with 1 of 2 slots used, which fills the enabled
    /// message as 1 and 2.
    /// </summary>
    private const string Claimed = """{"elected":true,"used":1,"limit":2}""";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "tz-settings-" + Guid.NewGuid().ToString("N"));
    private readonly ConfigStore _config;
    private readonly FakeRuntimeClient _runtime = new();
    private readonly FakeHttpHandler _http = new((_, _) => FakeHttpHandler.Json(HttpStatusCode.OK, Claimed));
    private readonly InMemoryCredentialStore _credentials = new();
    private readonly FakeShell _shell = new();
    private readonly RecordingLogger _logger = new();

    public SettingsWindowTests()
    {
        Directory.CreateDirectory(_dir);
        _config = new ConfigStore(Path.Combine(_dir, "config.json"), new TestClock());
        // The relay path is built from the saved DeviceId, dev-1.
        _config.Save(AgentConfig.Default with { DeviceId = "dev-1", DeviceName = "Desk", SetupComplete = true });
        _credentials.Set("session_token", "sess");
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Formats a localized string with the current culture, so the expected texts follow the
    /// language the view model uses.
    /// </summary>
    private static string Text(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Strings.Get(key), args);

    private async Task<SettingsWindowViewModel> OpenAsync()
    {
        var coordinator = new RelayElectionCoordinator(
            new ApiClient(new HttpClient(_http) { BaseAddress = new Uri("http://127.0.0.1/") }),
            _credentials, _config, _runtime, _logger);
        var resetter = new AgentStateResetter(
            _credentials, _config, new JsonSetupProgressStore(Path.Combine(_dir, "setup.json"), new TestClock()), _logger);
        // One FakeShell object fills every shell-facing parameter, so its Calls list records them
        // all in one order.
        var host = new AgentHost(_runtime, _shell, _shell, _shell, _shell, resetter, _config, _shell, _shell, _shell,
            _shell, new InlineDispatcher(), _shell, _logger, "Version 1.0", coordinator);
        await host.StartAsync(CancellationToken.None);
        // Opening settings from the tray menu makes the host hand a SettingsWindowRequest to the
        // shell.
        await _shell.Menu!.OpenSettingsAsync();
        // Clears the calls made while the host started, so tests see only their own stop and start
        // calls.
        _runtime.Calls.Clear();
        var r = _shell.Request!;
        // Passes the request's members into the view model's constructor.
        return new SettingsWindowViewModel(r.Runtime, r.UpdateService!, r.Dispatcher, r.Logger, r.GetDeviceName,
            r.VersionText, r.IsAutostartEnabled, r.IsAutoUpdateEnabled, r.IsSelfUpdateEnabled, r.IsRelayEnabled,
            new SettingsWindowActions(r.RerunSetupAsync, r.ManageSubscription, r.ViewLogs, r.ViewConfigs,
                r.SetAutostartEnabledAsync, r.SetAutoUpdateEnabled, r.SetRelayElectionAsync, r.InstallUpdateAsync,
                r.SendDiagnosticsAsync, r.QuitAsync),
            r.InitialLanguageTag, r.PersistLanguage, null, r.GetAdapterMac, r.GetAccountEmail, r.GetAccountName);
    }

    [Fact]
    public async Task Turning_relay_on_claims_persists_restarts_and_shows_enabled()
    {
        // CanUseRelay is true, so the relay election toggle is shown.
        _runtime.CurrentBillingSnapshot = new BillingSnapshotChangedEvent(false, false, "active", CanUseRelay: true);
        var vm = await OpenAsync();
        Assert.True(vm.ShowRelayElection);

        await vm.SetRelayEnabledAsync(true);

        var (request, body) = Assert.Single(_http.Requests);
        Assert.Equal("/device/dev-1/relay-election", request.RequestUri!.AbsolutePath);
        // The request body for turning relay on contains "claim".
        Assert.Contains("claim", body);
        Assert.True(_config.Load().RelayEnabled);
        // The runtime is stopped and started again to apply the election.
        Assert.Equal(["runtime.stop", "runtime.start"], _runtime.Calls);
        Assert.True(vm.IsRelayEnabled);
        Assert.Equal(Text(Strings.Settings_RelayElection_Enabled, 1, 2), vm.RelayElectionMessage);
        Assert.False(vm.ShowRelayElectionError);
    }

    [Fact]
    public async Task Relay_refusals_leave_the_toggle_off_and_say_why()
    {
        var vm = await OpenAsync();

        // Both slots taken: the service answers 409.
        _http.Respond = (_, _) => FakeHttpHandler.Json(HttpStatusCode.Conflict, "{}");
        await vm.SetRelayEnabledAsync(true);
        Assert.Equal(Text(Strings.Settings_RelayElection_CapDenied, 2, 2), vm.RelayElectionMessage);
        Assert.False(vm.IsRelayEnabled);
        // On refusal, nothing is saved and the runtime is not restarted.
        Assert.False(_config.Load().RelayEnabled);
        Assert.Empty(_runtime.Calls);

        // No session: refused before the service is asked.
        _credentials.Remove("session_token");
        await vm.SetRelayEnabledAsync(true);
        // Still only the earlier request, so no call went out without a session.
        Assert.Single(_http.Requests);
        Assert.Equal(Strings.Get(Strings.Settings_RelayElection_Failed), vm.RelayElectionMessage);
        Assert.True(vm.ShowRelayElectionError);
        Assert.False(vm.IsRelayEnabled);
    }

    [Fact]
    public async Task A_failed_restart_keeps_the_election_and_shows_reconnect_failed()
    {
        var vm = await OpenAsync();
        _runtime.FailStart = true;

        await vm.SetRelayEnabledAsync(true);

        // A failed start is tried once more, giving two stop and start pairs. The saved election
        // is not rolled back.
        Assert.Equal(["runtime.stop", "runtime.start", "runtime.stop", "runtime.start"], _runtime.Calls);
        Assert.True(_config.Load().RelayEnabled);
        Assert.Equal(Strings.Get(Strings.Settings_RelayElection_ReconnectFailed), vm.RelayElectionMessage);
        Assert.True(vm.ShowRelayElectionError);
    }

    [Fact]
    public async Task Toggles_report_what_was_applied_and_persist()
    {
        var vm = await OpenAsync();
        Assert.False(vm.IsAutostartEnabled);

        // The registration does not take: the toggle shows the state read back, and the user is told.
        vm.IsAutostartEnabled = true;
        Assert.False(vm.IsAutostartEnabled);
        // "settings" comes from opening the window, "autostart" from the registration attempt.
        Assert.Equal(["settings", "autostart"], _shell.Calls);
        Assert.Contains(_shell.Balloons, b => b.Kind == TrayBalloonKind.Warning);

        _shell.AutostartTakes = true;
        vm.IsAutostartEnabled = true;
        Assert.True(vm.IsAutostartEnabled);

        vm.IsAutoUpdateEnabled = false;
        // The auto-update setter saves to the config right away.
        Assert.False(_config.Load().AutoUpdateEnabled);
    }

    [Fact]
    public async Task A_language_pick_persists_and_switches()
    {
        var vm = await OpenAsync();
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        try
        {
            // One pick saves the language, switches the global culture and updates the pill.
            vm.LanguagePill.Select("de");

            Assert.Equal("de", _config.Load().PreferredLanguage);
            Assert.Equal("de", LocalizationManager.Instance.CurrentTag);
            Assert.Equal("de", vm.LanguagePill.SelectedTag);
            // The window re-reads its localized texts.
            Assert.Contains(nameof(vm.RelayElectionMessage), changed);
        }
        finally
        {
            vm.Dispose();
            // Restores English so later tests in the collection see English strings.
            LocalizationManager.Instance.SetCulture("en");
        }
    }

    [Fact]
    public async Task Status_follows_runtime_state_and_billing()
    {
        // The state and billing values are set before opening, so the first texts come from them.
        _runtime.CurrentState = AgentState.Connecting;
        _runtime.CurrentBillingSnapshot = new BillingSnapshotChangedEvent(false, false, "free");
        var vm = await OpenAsync();
        Assert.Equal(Strings.Get(Strings.Settings_Status_FreePlan), vm.StatusText);
        Assert.Contains(Strings.Get(Strings.Settings_MetaStrip_FreePlan), vm.MetadataStripText);
        Assert.False(vm.ShowBillingBanner);

        // With a free plan and no flags set, the status names the plan. Once the snapshot's first
        // two flags are set, the banner appears and the status falls back to the connection state.
        _runtime.Raise(new BillingSnapshotChangedEvent(true, true, "free"));
        Assert.Equal(Strings.Get(Strings.Settings_Status_Connecting), vm.StatusText);
        Assert.True(vm.ShowBillingBanner);
        Assert.Equal(Strings.Get(Strings.Settings_Billing_Paused_Title), vm.BillingTitle);

        _runtime.Raise(AgentState.Connected);
        Assert.Equal(Strings.Get(Strings.Settings_Status_Connected), vm.StatusText);
        Assert.True(vm.IsConnected);

        _runtime.Raise(AgentState.Revoked);
        Assert.Equal(Strings.Get(Strings.Settings_Status_SignInRequired), vm.StatusText);
        Assert.False(vm.IsConnected);

        // After Dispose the view model no longer follows runtime events, so Connected leaves
        // IsConnected false.
        vm.Dispose();
        _runtime.Raise(AgentState.Connected);
        Assert.False(vm.IsConnected);
    }

    [Fact]
    public async Task Update_banner_follows_the_update_service()
    {
        var vm = await OpenAsync();
        Assert.False(vm.ShowUpdateBanner);

        _shell.Raise(UpdateSnapshot.UpdateAvailable("2.0.0", "a.msi", new Uri("http://127.0.0.1/a.msi"), "00"));
        Assert.True(vm.ShowUpdateBanner);
        Assert.True(vm.ShowInstallButton);
        Assert.Equal("2.0.0", vm.UpdateVersionText);
        Assert.Equal(Strings.Get(Strings.Settings_Update_Available_Title), vm.UpdateTitle);

        await vm.Actions.InstallUpdateAsync();
        Assert.Equal(["settings", "install"], _shell.Calls);

        // A progress of 0.42 is shown as 42, compared to 6 digits of precision. While installing,
        // the install button is hidden.
        _shell.Raise(_shell.Current with { Status = UpdateAvailability.Installing, Progress = new UpdateProgress(UpdatePhase.Downloading, 0.42) });
        Assert.False(vm.ShowInstallButton);
        Assert.True(vm.ShowUpdateProgress);
        Assert.Equal(42, vm.UpdateProgressValue, 6);

        _shell.Raise(UpdateSnapshot.Idle);
        Assert.False(vm.ShowUpdateBanner);
    }

    [Theory]
    [InlineData(true, Strings.Settings_Diagnostics_Sent)]
    [InlineData(false, Strings.Settings_Diagnostics_SavedLocally)]
    public async Task Send_diagnostics_shows_the_outcome(bool uploaded, string key)
    {
        var status = uploaded ? DiagnosticsExportStatus.Uploaded : DiagnosticsExportStatus.SavedLocally;
        // The fake export result decides the status; the bundle path sits in the test directory.
        _shell.Export = new DiagnosticsExportResult(status, Path.Combine(_dir, "bundle.zip"));
        var vm = await OpenAsync();

        await vm.SendDiagnosticsAsync();

        Assert.Equal(Strings.Get(key), vm.DiagnosticsStatusText);
        Assert.False(vm.DiagnosticsInProgress);
        // A bundle that stayed on disk has its folder opened.
        Assert.Equal(!uploaded, _shell.Calls.Contains("file:" + _dir));
    }
}
