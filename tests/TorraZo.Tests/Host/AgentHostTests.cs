/*
 * Drives AgentHost through fakes and checks what reaches the tray. Runtime events and states
 * raised on FakeRuntimeClient become tray looks, tooltips, balloons and click actions, all
 * recorded on one FakeShell that is passed for most of the host's shell-side dependencies. The
 * runtime fake writes into the shell's call list, so a single ordered list shows runtime starts
 * and stops alongside setup launches, dialogs and exit. Each test starts the host before raising
 * anything. Config and setup progress live in a fresh temporary directory, and AgentStateResetter
 * clears the in-memory credentials and config when account deletion or a fresh setup needs it.
 */
using System.Globalization;
using TorraZo.App.Host;
using TorraZo.App.Localization;
using TorraZo.App.Setup;
using TorraZo.App.Tray;
using TorraZo.Core.Configuration;
using TorraZo.Core.Network;
using TorraZo.Core.Runtime;
using TorraZo.Core.Runtime.Events;
using TorraZo.Tests.Fakes;

namespace TorraZo.Tests.Host;

public sealed class AgentHostTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own directory and
    /// config files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("torrazo-host-").FullName;
    private readonly FakeShell _shell = new();
    private readonly FakeRuntimeClient _runtime;
    private readonly InMemoryCredentialStore _credentials = new();
    private readonly ConfigStore _config;
    private readonly AgentHost _host;

    public AgentHostTests()
    {
        var clock = new TestClock();
        var logger = new RecordingLogger();
        // Sharing _shell.Calls puts "runtime.start" and "runtime.stop" in the same ordered list as
        // the shell's own entries, and the sequence assertions compare that one list.
        _runtime = new FakeRuntimeClient(_shell.Calls);
        _config = new ConfigStore(Path.Combine(_dir, "agent-config.json"), clock);
        var resetter = new AgentStateResetter(
            _credentials, _config, new JsonSetupProgressStore(Path.Combine(_dir, "setup.json"), clock), logger);
        // The assertions read tray state straight after Raise, with no wait, so the dispatcher
        // passed here must finish its work before Raise returns.
        _host = new AgentHost(_runtime, _shell, _shell, _shell, _shell, resetter, _config, _shell, _shell, _shell, _shell,
            new InlineDispatcher(), _shell, logger, "1.0.0");
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// The host is disposed before the directory that holds its config and setup files is deleted.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Each row pairs a raised state with a TrayVisualState name, a tooltip key that Tip appends to
    /// the prefix, and the call a click must record. Only NotConfigured routes the click to
    /// activation setup; the other three open settings.
    /// </summary>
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
        // The null-forgiving operator assumes StartAsync left a click handler on the shell.
        await _shell.Click!();

        Assert.True(_shell.Visible);
        Assert.Equal((Enum.Parse<TrayVisualState>(look), Tip(tooltipKey)), (_shell.Look, _shell.Tooltip));
        // Contains is used rather than Equal because the list also holds the "runtime.start"
        // written by StartAsync.
        Assert.Contains(clickCall, _shell.Calls);
    }

    [Fact]
    public async Task Connected_shows_green_with_the_device_name()
    {
        // The DeviceName saved here is formatted into the connected tooltip with CurrentCulture.
        // The expected text is the prefix followed by ConnectedNamed filled with "Office PC".
        _config.Save(Armed() with { DeviceName = "Office PC" });
        await _host.StartAsync(CancellationToken.None);

        _runtime.Raise(new ConnectedEvent());

        Assert.Equal(TrayVisualState.Green, _shell.Look);
        Assert.Equal(
            Strings.Get("Tray_Tooltip_Prefix") + string.Format(CultureInfo.CurrentCulture, Strings.Get("Tray_Tooltip_ConnectedNamed"), "Office PC"),
            _shell.Tooltip);
    }

    [Fact]
    public async Task Revocation_billing_and_notice_events_give_their_look_click_and_balloon()
    {
        await _host.StartAsync(CancellationToken.None);

        // The revoke reason picks the look. SessionExpired gives red with the sign-in text, and
        // DeviceRemoved gives amber. After DeviceRemoved, a click launches activation setup.
        _runtime.Raise(new AuthRevokedEvent(RevokeReason.SessionExpired));
        Assert.Equal((TrayVisualState.Red, Tip("Tray_Tooltip_SignInAgain")), (_shell.Look, _shell.Tooltip));
        _runtime.Raise(new AuthRevokedEvent(RevokeReason.DeviceRemoved));
        Assert.Equal((TrayVisualState.Amber, Tip("Tray_Tooltip_DeviceRemoved")), (_shell.Look, _shell.Tooltip));
        await _shell.Click!();
        Assert.Contains("setup:Activate", _shell.Calls);

        // Billing suspension and subscription expiry both show amber, each with its own tooltip. A
        // click then opens the dashboard, recorded as "url:" followed by the link.
        _runtime.Raise(new BillingPushReceivedEvent(BillingPushKind.Suspended, "paused"));
        Assert.Equal((TrayVisualState.Amber, Tip("Tray_Tooltip_BillingSuspended")), (_shell.Look, _shell.Tooltip));
        _runtime.Raise(new SubscriptionExpiredEvent("canceled"));
        Assert.Equal((TrayVisualState.Amber, Tip("Tray_Tooltip_SubscriptionAttention")), (_shell.Look, _shell.Tooltip));
        await _shell.Click!();
        Assert.Contains("url:" + AppLinks.Dashboard, _shell.Calls);

        // A NIC health notice leaves the look alone and adds a balloon. DegradedNoCandidate must
        // add exactly one, titled from the degraded balloon key.
        _runtime.Raise(new NicHealthNoticeEvent(new NicHealthNotice(NicHealthNoticeKind.DegradedNoCandidate)));
        Assert.Equal(Strings.Get("Balloon_WakeDegraded_Title"), Assert.Single(_shell.Balloons).Title);
    }

    [Fact]
    public async Task Adapter_missing_keeps_the_recovery_look_until_recovery_setup_restarts_the_runtime()
    {
        await _host.StartAsync(CancellationToken.None);

        // The event followed by the AdapterMissing state gives amber with the adapter-check
        // tooltip. The state alone gives grey in the theory above, so the event is what switches
        // the host to the recovery look.
        _runtime.Raise(new AdapterMissingEvent());
        _runtime.Raise(AgentState.AdapterMissing);
        Assert.Equal((TrayVisualState.Amber, Tip("Tray_Tooltip_AdapterCheck")), (_shell.Look, _shell.Tooltip));

        // The click stops the runtime and launches AdapterRecovery setup. Completing that single
        // launch starts the runtime again, which yields the four-entry sequence.
        await _shell.Click!();
        await _shell.Launches.Single().Completed();

        Assert.Equal(["runtime.start", "runtime.stop", "setup:AdapterRecovery", "runtime.start"], _shell.Calls);
    }

    [Fact]
    public async Task Account_deleted_resets_state_shows_the_dialog_once_and_exits_when_it_closes()
    {
        Arm();
        await _host.StartAsync(CancellationToken.None);

        // AccountDeleted is raised twice; the reset and the dialog must still happen only once.
        _runtime.Raise(new AuthRevokedEvent(RevokeReason.AccountDeleted));
        _runtime.Raise(new AuthRevokedEvent(RevokeReason.AccountDeleted));

        // Credentials and the setup-complete flag are cleared and the tray is hidden while the
        // dialog is open. The runtime is not stopped until the dialog closes.
        Assert.Empty(_credentials.Values);
        Assert.False(_config.Load().SetupComplete);
        Assert.False(_shell.Visible);
        Assert.Equal(["runtime.start", "dialog"], _shell.Calls);

        // Completing DialogClosed must make the host stop the runtime and exit before SetResult
        // returns, because the next assertion does not wait.
        _shell.DialogClosed.SetResult();

        Assert.Equal(["runtime.start", "dialog", "runtime.stop", "exit"], _shell.Calls);
    }

    [Fact]
    public async Task Quit_stops_the_runtime_and_exits()
    {
        await _host.StartAsync(CancellationToken.None);

        // The menu comes from the host after StartAsync, and quitting records the stop before the
        // exit.
        await _shell.Menu!.QuitAsync();

        Assert.Equal(["runtime.start", "runtime.stop", "exit"], _shell.Calls);
    }

    [Fact]
    public async Task An_abandoned_fresh_setup_restores_tokens_and_config_and_restarts()
    {
        // With tokens and an armed config present, the first click stops the runtime and launches
        // activation setup. The second click must not launch another setup, as Launches.Single
        // proves. By this point the reset has already wiped the credentials and the setup-complete
        // flag.
        Arm();
        await _host.StartAsync(CancellationToken.None);
        _runtime.Raise(AgentState.NotConfigured);

        await _shell.Click!();
        await _shell.Click!();
        Assert.Empty(_credentials.Values);
        Assert.False(_config.Load().SetupComplete);

        // Abandoning the setup must put back the tokens "s" and "d" and the exact Armed config,
        // then start the runtime again.
        await _shell.Launches.Single().Abandoned!();

        Assert.Equal(("s", "d"), (_credentials.Get("session_token"), _credentials.Get("device_token")));
        Assert.Equal(Armed(), _config.Load());
        Assert.Equal(["runtime.start", "runtime.stop", "setup:Activate", "runtime.start"], _shell.Calls);
    }

    /// <summary>
    /// Builds the expected tooltip: the prefix followed by the keyed string in the current culture.
    /// </summary>
    private static string Tip(string key) => Strings.Get("Tray_Tooltip_Prefix") + Strings.Get(key);

    /// <summary>
    /// Tests compare Load() against this value with Equal, so they rely on the record's value
    /// equality.
    /// </summary>
    private static AgentConfig Armed() =>
        AgentConfig.Default with { DeviceId = "dev-1", SelectedAdapterMac = "AA:BB:CC:DD:EE:FF", SetupComplete = true };

    /// <summary>
    /// Seeds tokens and config so that the reset paths have something to clear and restore.
    /// </summary>
    private void Arm()
    {
        _credentials.Set("session_token", "s");
        _credentials.Set("device_token", "d");
        _config.Save(Armed());
    }
}
