/*
 * Adapts a concrete AgentRuntime to IAgentRuntimeClient by forwarding each property, event and
 * method to the wrapped instance. The event accessors add and remove handlers on the runtime
 * itself, so the runtime stores and raises them and this class keeps no state of its own.
 * Disposing the client disposes the wrapped runtime, so the client owns it.
 */
using TorraZo.Core.Runtime;
using TorraZo.Core.Runtime.Events;

namespace TorraZo.App.Host;

internal sealed class AgentRuntimeClient : IAgentRuntimeClient, IAsyncDisposable
{
    private AgentRuntime _runtime;

    public AgentRuntimeClient(AgentRuntime runtime)
    {
        _runtime = runtime;
    }

    /// <summary>
    /// Read live from the runtime on every access, never cached.
    /// </summary>
    public AgentState CurrentState => _runtime.CurrentState;

    public BillingSnapshotChangedEvent? CurrentBillingSnapshot => _runtime.CurrentBillingSnapshot;

    /// <summary>
    /// Handlers end up in the runtime's own delegate list, so the sender they receive is whatever
    /// the runtime passes.
    /// </summary>
    public event EventHandler<StateChangedEvent>? StateChanged
    {
        add => _runtime.StateChanged += value;
        remove => _runtime.StateChanged -= value;
    }

    public event EventHandler<ConnectedEvent>? Connected
    {
        add => _runtime.Connected += value;
        remove => _runtime.Connected -= value;
    }

    public event EventHandler<DisconnectedEvent>? Disconnected
    {
        add => _runtime.Disconnected += value;
        remove => _runtime.Disconnected -= value;
    }

    public event EventHandler<AuthRevokedEvent>? AuthRevoked
    {
        add => _runtime.AuthRevoked += value;
        remove => _runtime.AuthRevoked -= value;
    }

    public event EventHandler<AdapterMissingEvent>? AdapterMissing
    {
        add => _runtime.AdapterMissing += value;
        remove => _runtime.AdapterMissing -= value;
    }

    public event EventHandler<NicHealthNoticeEvent>? NicHealthNotice
    {
        add => _runtime.NicHealthNotice += value;
        remove => _runtime.NicHealthNotice -= value;
    }

    public event EventHandler<ShutdownRequestedEvent>? ShutdownRequested
    {
        add => _runtime.ShutdownRequested += value;
        remove => _runtime.ShutdownRequested -= value;
    }

    public event EventHandler<SubscriptionExpiredEvent>? SubscriptionExpired
    {
        add => _runtime.SubscriptionExpired += value;
        remove => _runtime.SubscriptionExpired -= value;
    }

    public event EventHandler<BillingSnapshotChangedEvent>? BillingSnapshotChanged
    {
        add => _runtime.BillingSnapshotChanged += value;
        remove => _runtime.BillingSnapshotChanged -= value;
    }

    public event EventHandler<BillingPushReceivedEvent>? BillingPushReceived
    {
        add => _runtime.BillingPushReceived += value;
        remove => _runtime.BillingPushReceived -= value;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return _runtime.StartAsync(cancellationToken);
    }

    public Task StopAsync()
    {
        return _runtime.StopAsync();
    }

    /// <summary>
    /// Disposes without stopping first. AgentHost.DisposeAsync calls StopAsync before reaching
    /// this.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        return _runtime.DisposeAsync();
    }
}
