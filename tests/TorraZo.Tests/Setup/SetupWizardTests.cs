/*
 * Walks SetupWizardViewModel through activation, adapter choice, device registration and
 * diagnostics. The real ConfigStore and JsonSetupProgressStore write into a temp directory owned
 * by each test, while the API, credentials, adapters and diagnostics are in-memory objects the
 * tests set up and inspect. Every wizard is built through Wizard, which records it so Dispose can
 * dispose it before the directory is deleted. ResumeAfter stores a session token and a progress
 * snapshot, then moves the shared clock forward before StartAsync. That lets a test begin mid-flow
 * or land on either side of the resume window.
 */
using System.ComponentModel;
using System.Globalization;
using TorraZo.App.Localization;
using TorraZo.App.Setup;
using TorraZo.App.Setup.ViewModels;
using TorraZo.Core.Api;
using TorraZo.Core.Configuration;
using TorraZo.Core.Network;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Setup;

/// <summary>
/// The language test changes CurrentUICulture and the process-wide DefaultThreadCurrentUICulture,
/// so the class joins UiCultureCollection; xUnit runs tests in one collection one after another.
/// </summary>
[Collection(nameof(UiCultureCollection))]
public sealed class SetupWizardTests : IDisposable
{
    /// <summary>
    /// The failure test builds its expected text from BackendUrlResolver.DashboardUrlFor(Backend),
    /// so error messages carry a dashboard link derived from this value.
    /// </summary>
    private const string Backend = "https://api.service-host.example";
    /// <summary>
    /// The only adapter _adapters reports unless a test changes it; its name, alias and MAC are
    /// reused in snapshots and assertions.
    /// </summary>
    private static readonly NetworkAdapter Ethernet = new("Intel Ethernet", "AA:BB:CC:DD:EE:01", true, true, AdapterKind.Ethernet, "Ethernet", IsPhysicalUp: true);

    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own directory and never
    /// sees another test's config or progress file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("setup-wizard-").FullName;
    private readonly TestClock _clock = new();
    private readonly InMemoryCredentialStore _credentials = new();
    private readonly FakeApi _api = new();
    private readonly FakeDiagnostics _diagnostics = new();
    private readonly FakeAdapters _adapters = new(Ethernet);
    private readonly List<SetupWizardViewModel> _wizards = new();
    private readonly ConfigStore _config;
    private readonly JsonSetupProgressStore _progress;
    /// <summary>
    /// Counts calls to completedCallback across all wizards built in this test.
    /// </summary>
    private int _callbacks;

    public SetupWizardTests()
    {
        // Both stores share _clock, so advancing it in ResumeAfter ages a snapshot that was
        // already saved.
        _config = new ConfigStore(Path.Combine(_dir, "config.json"), _clock);
        _progress = new JsonSetupProgressStore(Path.Combine(_dir, "setup-progress.json"), _clock);
    }

    public void Dispose()
    {
        // Wizards are disposed before the directory holding their config and progress files is
        // removed.
        _wizards.ForEach(wizard => wizard.Dispose());
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task The_whole_path_stores_the_tokens_and_a_set_up_config_and_runs_the_callback()
    {
        var wizard = Wizard();
        var completed = 0;
        wizard.Completed += (_, _) => completed++;
        await wizard.StartAsync();

        var activate = Assert.IsType<ActivateViewModel>(wizard.CurrentViewModel);
        Assert.Equal("me@mail.example", activate.Email);
        // The code is typed in lower case with a hyphen, yet the API is expected to receive
        // AB3D9K. So the wizard upper-cases the code and drops separators before calling Activate.
        activate.ActivationCode = "ab3-d9k";
        await activate.SubmitAsync();

        // The one Ethernet adapter is taken without a stop on the adapter screen.
        var register = Assert.IsType<RegisterViewModel>(wizard.CurrentViewModel);
        Assert.True(register.ShowAdapterConfirmationBanner);
        Assert.Equal("DESKTOP-1", register.DeviceName);
        await register.SubmitAsync();

        var diagnostic = Assert.IsType<DiagnosticViewModel>(wizard.CurrentViewModel);
        // Diagnostics run once, for the chosen adapter's name and alias.
        Assert.Equal(("Intel Ethernet", "Ethernet"), _diagnostics.Evaluated.Single());
        await diagnostic.ContinueAsync();

        Assert.Equal(("me@mail.example", "AB3D9K"), _api.Activated.Single());
        Assert.Equal(("session-1", "DESKTOP-1", Ethernet.MacAddress), _api.Registered.Single());
        Assert.Equal("session-1", _credentials.Get("session_token"));
        Assert.Equal("device-token-1", _credentials.Get("device_token"));
        var config = _config.Load();
        Assert.True(config.SetupComplete);
        Assert.Equal(("device-1", "DESKTOP-1", Ethernet.MacAddress, "me@mail.example"),
            (config.DeviceId, config.DeviceName, config.SelectedAdapterMac, config.AccountEmail));
        // A finished setup leaves no saved progress, so a later start would not resume mid-flow.
        Assert.Null(_progress.Load());
        // The constructor callback and the Completed event each fire exactly once.
        Assert.Equal((1, 1), (_callbacks, completed));
    }

    /// <summary>
    /// A code made only of a space, a hyphen and a space counts as empty. Validation therefore runs
    /// on the normalized code, and it happens before any API call.
    /// </summary>
    [Theory]
    [InlineData("", "AB3D9K", "Activate_Email_Required_Error")]
    [InlineData("me@mail.example", " - ", "Activate_Code_Required_Error")]
    public async Task An_empty_email_or_code_shows_its_error_without_calling_the_api(string email, string code, string key)
    {
        var wizard = Wizard();
        await wizard.StartAsync();
        var activate = Assert.IsType<ActivateViewModel>(wizard.CurrentViewModel);
        activate.Email = email;
        activate.ActivationCode = code;

        await activate.SubmitAsync();

        // Strings.Get resolves the key in the current UI culture, so expected and actual text
        // match whatever culture the collection leaves in place.
        Assert.Equal(Strings.Get(key), activate.ErrorMessage);
        Assert.Empty(_api.Activated);
        Assert.Same(activate, wizard.CurrentViewModel);
    }

    [Theory]
    [InlineData("invalid", "Activate_InvalidCode_Error")]
    [InlineData("expired", "Activate_ExpiredCode_Error")]
    [InlineData("offline", "Activate_Offline_Error")]
    [InlineData("device_limit", "Register_DeviceLimit_Error")]
    public async Task Each_api_failure_shows_its_message_and_stays_on_the_screen(string failure, string key)
    {
        // Maps each theory label to the exception it stands for; device_limit falls to the default
        // arm.
        Exception error = failure switch
        {
            "invalid" => new InvalidActivationCodeException(),
            "expired" => new ExpiredActivationCodeException(),
            "offline" => new HttpRequestException("no route"),
            _ => new DeviceLimitReachedException(),
        };
        string? message;
        // A device limit comes from registration, so that row resumes past the adapter screen to
        // land on RegisterViewModel with a stored session token. The other rows fail at activation
        // on a fresh wizard.
        if (error is DeviceLimitReachedException)
        {
            _api.RegisterError = error;
            var wizard = await ResumeAfter(SetupScreenId.Adapter, TimeSpan.FromMinutes(5));
            var register = Assert.IsType<RegisterViewModel>(wizard.CurrentViewModel);
            await register.SubmitAsync();
            Assert.Same(register, wizard.CurrentViewModel);
            // A failed registration stores no device token.
            Assert.Null(_credentials.Get("device_token"));
            message = register.ErrorMessage;
        }
        else
        {
            _api.ActivateError = error;
            var wizard = Wizard();
            await wizard.StartAsync();
            var activate = Assert.IsType<ActivateViewModel>(wizard.CurrentViewModel);
            activate.ActivationCode = "AB3D9K";
            await activate.SubmitAsync();
            Assert.Same(activate, wizard.CurrentViewModel);
            Assert.Null(_credentials.Get("session_token"));
            // IsSubmitting is cleared after the failure, so the user can submit again.
            Assert.False(activate.IsSubmitting);
            message = activate.ErrorMessage;
        }

        // Every key is formatted with the dashboard URL as its argument; string.Format ignores an
        // argument that a message has no placeholder for.
        Assert.Equal(string.Format(CultureInfo.CurrentCulture, Strings.Get(key), BackendUrlResolver.DashboardUrlFor(Backend)), message);
    }

    [Fact]
    public async Task A_manual_mac_that_does_not_parse_is_refused()
    {
        // With no adapters detected, the adapter screen shows its empty state and relies on manual
        // MAC entry.
        _adapters.Current = [];
        var wizard = await ResumeAfter(SetupScreenId.Activate, TimeSpan.FromMinutes(5));
        var adapter = Assert.IsType<AdapterViewModel>(wizard.CurrentViewModel);
        Assert.True(adapter.IsEmptyStateVisible);

        // Only five octets, so parsing fails: the error shows, Continue stays disabled and the
        // screen does not change.
        adapter.ManualMacAddress = "AA:BB:CC:DD:EE";
        adapter.Continue();

        Assert.True(adapter.ShowManualMacError);
        Assert.False(adapter.CanContinue);
        Assert.Same(adapter, wizard.CurrentViewModel);

        // Lower-case octets joined by hyphens are accepted. The session state and the saved
        // snapshot both hold the canonical upper-case, colon-joined form.
        adapter.ManualMacAddress = "aa-bb-cc-dd-ee-0f";
        adapter.Continue();

        Assert.IsType<RegisterViewModel>(wizard.CurrentViewModel);
        Assert.Equal("AA:BB:CC:DD:EE:0F", wizard.SessionState.SelectedAdapterMac);
        // Continuing from the adapter screen saves progress with Adapter as the last completed
        // screen.
        var saved = _progress.Load()!;
        Assert.Equal((SetupScreenId.Adapter, "AA:BB:CC:DD:EE:0F"), (saved.LastScreenCompleted, saved.AdapterMac));
    }

    /// <summary>
    /// A snapshot saved after Adapter and aged 59 minutes resumes at the next screen, registration.
    /// At 61 minutes the wizard starts over at activation. The exact 60-minute boundary is not
    /// pinned.
    /// </summary>
    [Theory]
    [InlineData(59, typeof(RegisterViewModel))]
    [InlineData(61, typeof(ActivateViewModel))]
    public async Task A_snapshot_under_an_hour_old_resumes_at_the_next_screen_an_older_one_starts_over(int minutes, Type screen)
    {
        var wizard = await ResumeAfter(SetupScreenId.Adapter, TimeSpan.FromMinutes(minutes));

        Assert.IsType(screen, wizard.CurrentViewModel);
    }

    [Fact]
    public async Task A_fix_re_evaluates_the_check()
    {
        // The wake-on-LAN check starts in Error, which is what makes its fix button visible.
        _diagnostics.Status[DiagnosticCheckId.WakeOnLanEnabled] = DiagnosticCheckStatus.Error;
        var wizard = await ResumeAfter(SetupScreenId.Register, TimeSpan.FromMinutes(5));
        var diagnostic = Assert.IsType<DiagnosticViewModel>(wizard.CurrentViewModel);
        var check = diagnostic.Checks.Single(c => c.Id == DiagnosticCheckId.WakeOnLanEnabled);
        Assert.True(check.ShouldShowFixButton);

        await diagnostic.FixAsync(check);

        Assert.Equal(DiagnosticCheckId.WakeOnLanEnabled, _diagnostics.Fixed.Single());
        // Two evaluations, the first when the screen opened and one after the fix, show that a fix
        // re-runs the whole evaluation. Every check is then Healthy and loading has finished.
        Assert.Equal(2, _diagnostics.Evaluated.Count);
        Assert.All(diagnostic.Checks, c => Assert.Equal(DiagnosticCheckStatus.Healthy, c.Status));
        Assert.False(diagnostic.IsLoading);
    }

    [Fact]
    public void Picking_a_language_persists_it_and_switches_the_culture()
    {
        // Both cultures are captured because selecting a language changes them; the finally block
        // puts them back for later tests.
        var (ui, defaultUi) = (CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentUICulture);
        var localization = new LocalizationManager();
        var applied = new List<string>();
        var wizard = Wizard(localization, applied.Add);
        // Collects raised property names so the test can see that the step heading is refreshed in
        // the new language.
        var raised = new List<string?>();
        ((INotifyPropertyChanged)wizard).PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        try
        {
            // One selection persists the tag in config, updates the LocalizationManager, calls
            // applyCulture and switches CurrentUICulture.
            wizard.LanguagePill.Select("de");

            Assert.Equal("de", _config.Load().PreferredLanguage);
            Assert.Equal("de", localization.CurrentTag);
            Assert.Equal(["de"], applied);
            Assert.Equal("de", CultureInfo.CurrentUICulture.Name);
            Assert.Contains(nameof(SetupWizardViewModel.CurrentStepHeading), raised);
        }
        finally
        {
            CultureInfo.CurrentUICulture = ui;
            CultureInfo.DefaultThreadCurrentUICulture = defaultUi;
        }
    }

    /// <summary>
    /// FakeHost serves as both the email prefill provider and the computer name provider.
    /// localization and applyCulture stay null unless a test passes them.
    /// </summary>
    private SetupWizardViewModel Wizard(LocalizationManager? localization = null, Action<string>? applyCulture = null)
    {
        var host = new FakeHost();
        var wizard = new SetupWizardViewModel(
            _api, _credentials, _adapters, _diagnostics, _config, _progress, host, host, _clock,
            new RecordingLogger(), Backend,
            completedCallback: () => { _callbacks++; return Task.CompletedTask; },
            applyCulture: applyCulture, localization: localization);
        _wizards.Add(wizard);
        return wizard;
    }

    private async Task<SetupWizardViewModel> ResumeAfter(SetupScreenId completed, TimeSpan age)
    {
        // A stored session token lets a resumed wizard call RegisterDevice with session-1 without
        // activating again.
        _credentials.Set("session_token", "session-1");
        _progress.Save(new SetupProgressSnapshot(completed, "me@mail.example", Ethernet.MacAddress, default)
        {
            AdapterName = Ethernet.Name,
            AdapterAlias = Ethernet.Alias,
        });
        // Moving the clock after the save makes the snapshot exactly age old when StartAsync reads
        // it.
        _clock.UtcNow += age;
        var wizard = Wizard();
        await wizard.StartAsync();
        return wizard;
    }

    /// <summary>
    /// Records each call before choosing the outcome, so failure tests still see the attempt. It
    /// returns either fixed responses or the configured exception.
    /// </summary>
    private sealed class FakeApi : ISetupApiClient
    {
        public List<(string, string)> Activated { get; } = new();
        public List<(string, string, string)> Registered { get; } = new();
        public Exception? ActivateError { get; set; }
        public Exception? RegisterError { get; set; }

        public Task<ActivateResponse> Activate(string email, string activationCode, CancellationToken cancellationToken = default)
        {
            Activated.Add((email, activationCode));
            // Task.FromException yields a faulted task rather than throwing at once, so the error
            // surfaces where the wizard awaits the call.
            return ActivateError is null
                ? Task.FromResult(new ActivateResponse("session-1", "user-1", "Me"))
                : Task.FromException<ActivateResponse>(ActivateError);
        }

        public Task<RegisterDeviceResponse> RegisterDevice(string sessionToken, string deviceName, string macAddress, CancellationToken cancellationToken = default)
        {
            Registered.Add((sessionToken, deviceName, macAddress));
            return RegisterError is null
                ? Task.FromResult(new RegisterDeviceResponse("device-1", "endpoint-1", deviceName, macAddress, "192.168.1.255", "device-token-1", DateTimeOffset.UnixEpoch))
                : Task.FromException<RegisterDeviceResponse>(RegisterError);
        }
    }

    /// <summary>
    /// Returns fixed values that the whole-path test expects as the prefilled email and the device
    /// name.
    /// </summary>
    private sealed class FakeHost : IEmailPrefillProvider, IComputerNameProvider
    {
        public string GetSuggestedEmail() => "me@mail.example";

        public string GetComputerName() => "DESKTOP-1";
    }
}
