using TorraZo.Core.Api;
using TorraZo.Core.Logging;
using TorraZo.Core.Time;

namespace TorraZo.App.Host;

/// <summary>
/// Keeps the last warning or error the agent logged, as "time level event" (UTC, event key only, never the
/// payload), and reports it with the agent version as telemetry. LastError is empty until one is recorded.
/// </summary>
internal sealed class LastErrorTracker : IAgentTelemetryProvider
{
    /// <summary>The entry travels as an HTTP header, so it is cut to this many characters.</summary>
    internal const int MaxLength = 200;

    private readonly string _agentVersion;
    private readonly IClock _clock;
    private volatile string _lastError = string.Empty;

    public LastErrorTracker(string agentVersion, IClock clock)
    {
        _agentVersion = agentVersion;
        _clock = clock;
    }

    /// <summary>Entries below <see cref="LogLevel.Warn"/> are ignored.</summary>
    public void Record(LogLevel level, string message)
    {
        if (level < LogLevel.Warn)
        {
            return;
        }

        var entry = $"{_clock.UtcNow.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ} {level} {message}";
        _lastError = entry.Length <= MaxLength ? entry : entry[..MaxLength];
    }

    public AgentTelemetry GetSnapshot() => new(_agentVersion, _lastError);
}
