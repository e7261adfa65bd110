namespace TorraZo.App.Updater;

/// <summary>
/// Stands in for the updater where self-update is off (packaged or Store builds, or disabled through the
/// environment): the state stays Idle and every call does nothing.
/// </summary>
internal sealed class DisabledAutoUpdateService : IAutoUpdateService
{
    public event EventHandler<UpdateSnapshot> StatusChanged
    {
        add { }
        remove { }
    }

    public bool IsEnabled => false;

    public UpdateSnapshot Current => UpdateSnapshot.Idle;

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task CheckOnceAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task InstallAvailableUpdateAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
