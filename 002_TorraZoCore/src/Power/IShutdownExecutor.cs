namespace TorraZo.Core.Power;

/// <summary>Executes local shutdown after an acknowledgement attempt or guard.</summary>
public interface IShutdownExecutor
{
    /// <summary>Executes local shutdown with a best-effort acknowledgement hook and sleep guard.</summary>
    Task ExecuteShutdown(
        string reason,
        Func<CancellationToken, Task> ack,
        CancellationToken cancellationToken = default);
}
