/*
 * Declares the seams the app shell uses to host the agent. They cover a runtime client exposing
 * current state, a billing snapshot and connection, auth, adapter, billing and shutdown events,
 * plus account-deleted dialogs and app exit. Other seams cover autostart registration and
 * verification, legacy Run-key cleanup, opening URLs and files, setup launching and UI-thread
 * dispatch.
 */
using TorraZo.Core.Runtime;
using TorraZo.Core.Runtime.Events;

namespace TorraZo.App.Host;

internal interface IAccountDeletedDialogService
{
    Task ShowAsync();
}

/// <summary>
/// CurrentState and CurrentBillingSnapshot let a caller read the latest values without waiting for
/// the next StateChanged or BillingSnapshotChanged event; the client is disposed asynchronously.
/// </summary>
internal interface IAgentRuntimeClient : IAsyncDisposable
{
    AgentState CurrentState { get; }

    BillingSnapshotChangedEvent? CurrentBillingSnapshot { get; }

    event EventHandler<StateChangedEvent> StateChanged;
    event EventHandler<BillingSnapshotChangedEvent> BillingSnapshotChanged;
    event EventHandler<ConnectedEvent> Connected;
    event EventHandler<DisconnectedEvent> Disconnected;
    event EventHandler<AuthRevokedEvent> AuthRevoked;
    event EventHandler<AdapterMissingEvent> AdapterMissing;
    event EventHandler<NicHealthNoticeEvent> NicHealthNotice;
    event EventHandler<ShutdownRequestedEvent> ShutdownRequested;
    event EventHandler<SubscriptionExpiredEvent> SubscriptionExpired;
    event EventHandler<BillingPushReceivedEvent> BillingPushReceived;

    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync();
}

internal interface IAgentStateResetter
{
    void ResetForFreshSetup();
    /// <summary>
    /// Snapshot returns the value Restore takes back, so state captured before ResetForFreshSetup
    /// can be put back.
    /// </summary>
    AgentStateSnapshot Snapshot();
    void Restore(AgentStateSnapshot snapshot);
}

internal interface IAppLifetime
{
    void Exit();
}

internal interface IAutostartRegistration
{
    /// <summary>
    /// GetStateAsync reports one of the StartupTaskRegistrationState values, and RegisterAsync
    /// needs the executable path to register.
    /// </summary>
    bool WarnWhenDisabledOnStartup { get; }

    Task<StartupTaskRegistrationState> GetStateAsync();
    Task RegisterAsync(string executablePath);
    Task RemoveAsync();
}

internal interface IAutostartRegistrationVerifier
{
    Task<bool> IsRegisteredAsync();
}

internal interface IExternalActions
{
    void OpenUrl(string url);
    void OpenFile(string path);
}

internal interface ILegacyRunAutostart
{
    bool IsRegistered();
    void Remove();
}

internal interface ISetupFlowLauncher
{
    /// <summary>
    /// onCompleted is required while onAbandoned defaults to null, so callers that do not handle
    /// abandonment pass only the completion callback.
    /// </summary>
    Task LaunchAsync(SetupLaunchMode mode, Func<Task> onCompleted, Func<Task>? onAbandoned = null);
}

internal interface IStartupTaskGateway
{
    Task<StartupTaskRegistrationState> GetStateAsync();
    Task<StartupTaskRegistrationState> RequestEnableAsync();
    Task DisableAsync();
}

internal interface IUiDispatcher
{
    /// <summary>
    /// The Func&lt;Task&gt; overload accepts asynchronous work, while the Action overload takes
    /// synchronous work; both return a Task to await.
    /// </summary>
    Task InvokeAsync(Action action);
    Task InvokeAsync(Func<Task> action);
}

internal enum SetupLaunchMode
{
    Activate,
    AdapterRecovery,
}

/// <summary>
/// Both Disabled and DisabledByUser exist next to the two policy-set states, so checks for enabled
/// must consider both Enabled and EnabledByPolicy.
/// </summary>
internal enum StartupTaskRegistrationState
{
    Disabled,
    DisabledByUser,
    Enabled,
    DisabledByPolicy,
    EnabledByPolicy,
}
