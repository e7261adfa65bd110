using TorraZo.Core.Power;

namespace TorraZo.App.Platform.Windows;

/// <summary>
/// Acknowledges the shutdown command first, best effort, then shuts Windows down. A failed or faulted
/// acknowledgement does not stop the shutdown.
/// </summary>
internal sealed class ShutdownExecutorWindows : IShutdownExecutor
{
    private readonly IWindowsShutdownApi _shutdownApi;

    public ShutdownExecutorWindows()
        : this(new WindowsShutdownApi())
    {
    }

    internal ShutdownExecutorWindows(IWindowsShutdownApi shutdownApi) => _shutdownApi = shutdownApi;

    public async Task ExecuteShutdown(
        string reason,
        Func<CancellationToken, Task> ack,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await ack(cancellationToken);
        }
        catch (Exception)
        {
            // Best effort: the PC is shut down whether or not the service heard the acknowledgement.
        }

        _shutdownApi.EnableShutdownPrivilege();
        _shutdownApi.ExitWindowsForShutdown(reason);
    }
}
