/*
 * Accepts shutdown requests without shutting down. It logs the reason as a warning when a logger
 * was supplied, never calls the ack callback, and always reports DidShutdown as false.
 */
using TorraZo.Core.Logging;

namespace TorraZo.Core.Power;

public sealed class NoOpShutdownExecutor : IShutdownExecutor
{
    private readonly ILogger? _logger;
    public NoOpShutdownExecutor(ILogger? logger = null) => _logger = logger;
    public bool DidShutdown => false;
    public Task ExecuteShutdown(string reason, Func<CancellationToken, Task>? ack, CancellationToken cancellationToken = default)
    {
        _logger?.Log(LogLevel.Warn, "relay_shutdown_ignored", new { reason });
        return Task.CompletedTask;
    }
}
