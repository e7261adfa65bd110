namespace TorraZo.Core.Logging;

/// <summary>Severity levels for agent structured logging.</summary>
public enum LogLevel
{
    Debug,

    Info,

    Warn,

    Error,
}

/// <summary>Structured logging sink used across the agent.</summary>
public interface ILogger
{
    /// <summary>
    /// Message is an event key such as headless_activation_completed; payload carries structured
    /// fields.
    /// </summary>
    void Log(LogLevel level, string message, object? payload = null);
}
