/*
 * Declares relay election toggling, settings-window display and the visual states shown for relay
 * election.
 */
namespace TorraZo.App.Settings;

internal interface IRelayElectionCoordinator
{
    Task<RelayElectionOutcome> SetEnabledAsync(bool enabled);
}

internal interface ISettingsWindowService
{
    void Show(SettingsWindowRequest request);
}

internal enum RelayElectionVisualState
{
    Off,
    Pending,
    Enabled,
    CapDenied,
    Failed,
    ReconnectFailed,
}
