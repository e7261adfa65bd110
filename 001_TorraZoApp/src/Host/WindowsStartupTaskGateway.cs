/*
 * Wraps Windows.ApplicationModel.StartupTask for a single task id. It fetches the task again on
 * every call and maps the platform state onto StartupTaskRegistrationState.
 */
namespace TorraZo.App.Host;

// Concrete gateway backed by Windows.ApplicationModel.StartupTask.
internal sealed class WindowsStartupTaskGateway : IStartupTaskGateway
{
    private readonly string _taskId;

    public WindowsStartupTaskGateway(string taskId) => _taskId = taskId;

    public async Task<StartupTaskRegistrationState> GetStateAsync()
    {
        var task = await GetTaskAsync();
        return Map(task.State);
    }

    public async Task<StartupTaskRegistrationState> RequestEnableAsync()
    {
        var task = await GetTaskAsync();
        // The state returned after the enable request is passed back mapped, so the caller can see
        // whether enabling happened.
        var state = await task.RequestEnableAsync();
        return Map(state);
    }

    public async Task DisableAsync()
    {
        var task = await GetTaskAsync();
        // StartupTask.Disable is synchronous. The method awaits only the lookup of the task.
        task.Disable();
    }

    private async Task<Windows.ApplicationModel.StartupTask> GetTaskAsync()
    {
        return await Windows.ApplicationModel.StartupTask.GetAsync(_taskId);
    }

    /// <summary>
    /// The four named states map one to one. Disabled, and any value not listed, become Disabled.
    /// </summary>
    private static StartupTaskRegistrationState Map(
        Windows.ApplicationModel.StartupTaskState state) => state switch
    {
        Windows.ApplicationModel.StartupTaskState.Enabled => StartupTaskRegistrationState.Enabled,
        Windows.ApplicationModel.StartupTaskState.EnabledByPolicy => StartupTaskRegistrationState.EnabledByPolicy,
        Windows.ApplicationModel.StartupTaskState.DisabledByUser => StartupTaskRegistrationState.DisabledByUser,
        Windows.ApplicationModel.StartupTaskState.DisabledByPolicy => StartupTaskRegistrationState.DisabledByPolicy,
        _ => StartupTaskRegistrationState.Disabled
    };
}
