using System;
using System.Threading.Tasks;
using TorraZo.App.Diagnostic;
using TorraZo.App.Host;
using TorraZo.App.Updater;

namespace TorraZo.App.Settings;

internal sealed record SettingsWindowRequest(
    IAgentRuntimeClient Runtime,
    IAutoUpdateService? UpdateService,
    IUiDispatcher Dispatcher,
    TorraZo.Core.Logging.ILogger Logger,
    Func<string> GetDeviceName,
    string VersionText,
    bool IsAutostartEnabled,
    bool IsAutoUpdateEnabled,
    bool IsSelfUpdateEnabled,
    bool IsRelayEnabled,
    Func<Task> RerunSetupAsync,
    Action ManageSubscription,
    Action ViewLogs,
    Action ViewConfigs,
    Func<bool, Task<bool>> SetAutostartEnabledAsync,
    Action<bool> SetAutoUpdateEnabled,
    Func<bool, Task<RelayElectionOutcome>> SetRelayElectionAsync,
    Func<Task> InstallUpdateAsync,
    Func<IProgress<Diagnostic.DiagnosticsPhase>, Task<Diagnostic.DiagnosticsExportStatus>> SendDiagnosticsAsync,
    Func<Task> QuitAsync,
    string? InitialLanguageTag = null,
    Action<string?>? PersistLanguage = null,
    Func<string>? GetAdapterMac = null,
    Func<string>? GetAccountEmail = null,
    Func<string>? GetAccountName = null);

internal sealed class SettingsWindowService : ISettingsWindowService
{
    private SettingsWindow? _window;

    public void Show(SettingsWindowRequest request)
    {
        // An open window is reused, even one not loaded yet. A closed one has cleared the field and
        // is replaced by a new window with this request.
        if (_window is not null)
        {
            _window.Activate();
            return;
        }

        var window = new SettingsWindow(request);
        _window = window;
        // A window is only replaced once it has closed, so its Closed event clears its own field.
        window.Closed += (_, _) => _window = null;
        window.Show();
        // Show alone may leave the new window behind others.
        window.Activate();
    }
}
