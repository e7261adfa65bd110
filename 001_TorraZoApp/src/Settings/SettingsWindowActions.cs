using TorraZo.App.Diagnostic;

namespace TorraZo.App.Settings;

/// <summary>Injectable Settings-window effects. Production wires these to the real services; tests
/// substitute records so the window's enabled-gating and click contracts run with no real process
/// effect.</summary>
/// <param name="RerunSetupAsync">Re-run setup.</param>
/// <param name="ManageSubscription">Open the stored subscription page.</param>
/// <param name="ViewLogs">Show the logs.</param>
/// <param name="ViewConfigs">Open the config directory.</param>
/// <param name="SetAutostartEnabledAsync">Switch autostart on or off; returns whether it succeeded.</param>
/// <param name="SetAutoUpdateEnabled">Set the auto-update toggle.</param>
/// <param name="SetRelayElectionAsync">Run or revert the relay-election flow; returns its outcome.</param>
/// <param name="InstallUpdateAsync">Install an available update now.</param>
/// <param name="SendDiagnosticsAsync">Bundle and send diagnostics, reporting progress; returns the export status.</param>
/// <param name="QuitAsync">Quit the application.</param>
internal sealed record SettingsWindowActions(
    Func<Task> RerunSetupAsync,
    Action ManageSubscription,
    Action ViewLogs,
    Action ViewConfigs,
    Func<bool, Task<bool>> SetAutostartEnabledAsync,
    Action<bool> SetAutoUpdateEnabled,
    Func<bool, Task<RelayElectionOutcome>> SetRelayElectionAsync,
    Func<Task> InstallUpdateAsync,
    Func<IProgress<DiagnosticsPhase>, Task<DiagnosticsExportStatus>> SendDiagnosticsAsync,
    Func<Task> QuitAsync);
