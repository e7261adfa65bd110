/*
 * Checks both autostart channels. StartupTaskAutostartRegistration calls its gateway only for the
 * state changes it is allowed to make, and WindowsAutostartRegistrationVerifier reports
 * registration from the gateway's state. DualChannelAutostartMigration must remove a legacy
 * Run-key entry only for a packaged install that still has one. Fakes record gateway calls and the
 * launched process instead of touching Windows.
 */
using TorraZo.App.Host;
using TorraZo.App.Platform.Windows;

namespace TorraZo.Tests.Host;

public sealed class AutostartRegistrationTests
{
    /// <summary>
    /// Register enables only from Disabled, and Remove disables only Enabled. DisabledByUser and
    /// EnabledByPolicy are left alone in both directions. The fake's state never changes, so after
    /// the Disabled row's enable, Remove still sees Disabled and does nothing.
    /// </summary>
    [Theory]
    [InlineData(nameof(StartupTaskRegistrationState.Disabled), "enable", "")]
    [InlineData(nameof(StartupTaskRegistrationState.DisabledByUser), "", "")]
    [InlineData(nameof(StartupTaskRegistrationState.Enabled), "", "disable")]
    [InlineData(nameof(StartupTaskRegistrationState.EnabledByPolicy), "", "")]
    public async Task Startup_task_enables_only_from_disabled_and_disables_only_a_user_enable(
        string stateName, string onRegister, string onRemove)
    {
        var state = Enum.Parse<StartupTaskRegistrationState>(stateName);
        var gateway = new Gateway(state);
        var registration = new StartupTaskAutostartRegistration(gateway);

        await registration.RegisterAsync("TorraZo.App.exe");
        // Concatenating the calls turns no calls into "" and a single call into its name, which
        // matches the InlineData strings.
        var afterRegister = string.Concat(gateway.Calls);
        gateway.Calls.Clear();
        await registration.RemoveAsync();

        Assert.Equal((onRegister, onRemove), (afterRegister, string.Concat(gateway.Calls)));
        // Both enabled states count as registered. The verifier reads the fixed state, so the
        // Disabled row reports false even after its enable call.
        Assert.Equal(
            state is StartupTaskRegistrationState.Enabled or StartupTaskRegistrationState.EnabledByPolicy,
            await new WindowsAutostartRegistrationVerifier(registration).IsRegisteredAsync());
    }

    /// <summary>
    /// Rows: a packaged install with the entry removes it; a packaged install without the entry, or
    /// an unpackaged install with it, launches nothing.
    /// </summary>
    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public async Task The_packaged_channel_removes_a_legacy_run_entry_through_reg_exe_outside_the_package(
        bool isPackaged, bool registered, bool removed)
    {
        var launcher = new Launcher();
        var legacy = new LegacyRun(registered, new PackagedRunKeyAutostart(launcher));

        await DualChannelAutostartMigration.MigrateAsync(isPackaged, legacy);

        Assert.Equal(removed, launcher.Launched is not null);
        if (removed)
        {
            // Removal runs reg.exe through the breakaway launcher to delete the named value under
            // HKCU. The /f switch deletes it without a prompt.
            Assert.EndsWith("reg.exe", launcher.Launched!.Value.File);
            Assert.Equal(
                $@"delete ""HKCU\{PackagedRunKeyAutostart.RunKeyPath}"" /v {PackagedRunKeyAutostart.EntryName} /f",
                launcher.Launched.Value.Arguments);
        }
    }

    /// <summary>
    /// Returns a fixed state and records enable and disable requests. RequestEnableAsync answers
    /// Enabled.
    /// </summary>
    private sealed class Gateway(StartupTaskRegistrationState state) : IStartupTaskGateway
    {
        public List<string> Calls { get; } = new();

        public Task<StartupTaskRegistrationState> GetStateAsync() => Task.FromResult(state);

        public Task<StartupTaskRegistrationState> RequestEnableAsync()
        {
            Calls.Add("enable");
            return Task.FromResult(StartupTaskRegistrationState.Enabled);
        }

        public Task DisableAsync()
        {
            Calls.Add("disable");
            return Task.CompletedTask;
        }
    }

    /// <summary>The registry read stands in; removal goes through the real class.</summary>
    private sealed class LegacyRun(bool registered, PackagedRunKeyAutostart real) : ILegacyRunAutostart
    {
        public bool IsRegistered() => registered;

        public void Remove() => real.Remove();
    }

    /// <summary>
    /// Keeps only the last launch; null means that no process was started.
    /// </summary>
    private sealed class Launcher : IBreakawayProcessLauncher
    {
        public (string File, string Arguments)? Launched { get; private set; }

        public void Launch(string fileName, string arguments) => Launched = (fileName, arguments);
    }
}
