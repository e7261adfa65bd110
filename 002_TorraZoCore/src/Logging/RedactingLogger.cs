using System.Globalization;
using System.Text.Json;

namespace TorraZo.Core.Logging;

/// <summary>
/// <see cref="ILogger"/> writing one line per entry in the agent-log layout
/// <c>{yyyy-MM-ddTHH:mm:ss.fffZ} [{LEVEL}] {event}[ {payload json}]</c>, with the payload passed
/// through <see cref="SensitiveFieldRedactor"/> before it is written.
/// </summary>
public sealed class RedactingLogger : ILogger
{
    private readonly TextWriter _writer;
    private readonly object _lock = new();

    public RedactingLogger(TextWriter writer) => _writer = writer;

    public void Log(LogLevel level, string message, object? payload = null)
    {
        var line = string.Create(
            CultureInfo.InvariantCulture,
            $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fff}Z [{level.ToString().ToUpperInvariant()}] {message}");
        if (payload is not null && JsonSerializer.SerializeToNode(payload) is { } node)
        {
            line += " " + SensitiveFieldRedactor.Redact(node).ToJsonString();
        }

        // One WriteLine per entry, so entries from several threads never interleave within a line.
        lock (_lock)
        {
            _writer.WriteLine(line);
            _writer.Flush();
        }
    }
}
