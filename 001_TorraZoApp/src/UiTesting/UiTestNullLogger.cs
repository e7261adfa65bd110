/*
 * Logger that discards every message and payload.
 */
using TorraZo.Core.Logging;

namespace TorraZo.App.UiTesting;

internal sealed class UiTestNullLogger : ILogger
{
    public void Log(LogLevel level, string message, object? payload = null)
    {
    }
}
