namespace TorraZo.App.Host;

// Autostart through StartupTask; Enabled/EnabledByPolicy count as registered.
internal sealed class StartupTaskAutostartRegistration : IAutostartRegistration
{
    // Identifier declared as <desktop:StartupTask TaskId="..."> in
    // Package.appxmanifest.
    internal const string TaskId = "TorraZoStartupTask";

    private readonly IStartupTaskGateway _startupTask;

    public StartupTaskAutostartRegistration()
        : this(new WindowsStartupTaskGateway(TaskId))
    {
    }

    internal StartupTaskAutostartRegistration(IStartupTaskGateway startupTask) =>
        _startupTask = startupTask;

    // Windows StartupTask reports Disabled by default for unconfigured apps;
    // treat that as normal setup and do not warn on startup.
    public bool WarnWhenDisabledOnStartup => false;

    public async Task<StartupTaskRegistrationState> GetStateAsync() =>
        await _startupTask.GetStateAsync();

    public async Task RegisterAsync(string executablePath)
    {
        var state = await _startupTask.GetStateAsync();
        // Already enabled, including by policy, so nothing is requested.
        if (IsEnabled(state))
        {
            return;
        }

        // DisabledByUser is terminal; only Disabled may request a first-time
        // enable (which may surface the Windows Startup apps dialog).
        if (state == StartupTaskRegistrationState.Disabled)
        {
            await _startupTask.RequestEnableAsync();
        }
    }

    public async Task RemoveAsync()
    {
        var state = await _startupTask.GetStateAsync();
        // Only a user-level Enabled is turned off. EnabledByPolicy and all disabled states are
        // left as they are.
        if (state == StartupTaskRegistrationState.Enabled)
        {
            await _startupTask.DisableAsync();
        }
    }

    /// <summary>
    /// Also used by the verifier, so a policy-enabled task counts as registered there too.
    /// </summary>
    internal static bool IsEnabled(StartupTaskRegistrationState state) =>
        state is StartupTaskRegistrationState.Enabled or StartupTaskRegistrationState.EnabledByPolicy;
}
