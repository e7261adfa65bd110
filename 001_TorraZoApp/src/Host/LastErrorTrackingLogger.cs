using TorraZo.Core.Logging;

namespace TorraZo.App.Host;

/// <summary>
/// Logs through the inner logger, then hands warnings and errors to the <see cref="LastErrorTracker"/>.
/// </summary>
internal sealed class LastErrorTrackingLogger : ILogger
{
    private readonly ILogger _inner;
    private readonly LastErrorTracker _tracker;

    public LastErrorTrackingLogger(ILogger inner, LastErrorTracker tracker)
    {
        _inner = inner;
        _tracker = tracker;
    }

    public void Log(LogLevel level, string message, object? payload = null)
    {
        _inner.Log(level, message, payload);
        _tracker.Record(level, message);
    }
}
