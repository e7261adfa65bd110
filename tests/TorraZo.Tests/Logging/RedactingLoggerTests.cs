/*
 * Checks that RedactingLogger writes one line per entry. Each line holds a UTC time stamp with
 * milliseconds, the level in brackets and upper case, the event name, then the payload as JSON.
 * Token fields in the payload become "[REDACTED]", including nested and differently cased names,
 * and an entry with no payload ends at the event name.
 */
using System.Text.RegularExpressions;
using TorraZo.Core.Logging;

namespace TorraZo.Tests.Logging;

public sealed class RedactingLoggerTests
{
    [Fact]
    public void Each_entry_is_one_agent_log_line_with_its_secrets_redacted()
    {
        var writer = new StringWriter();
        var logger = new RedactingLogger(writer);
        logger.Log(LogLevel.Warn, "agent_started", new { version = "1.2.3", device_token = "tok-1", nested = new { SessionToken = "sess-1" } });
        logger.Log(LogLevel.Info, "ws_connected");

        var lines = writer.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        // The layout the diagnostics collector reads back.
        var match = Regex.Match(lines[0], @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}\.\d{3}Z \[(?<level>[A-Z]+)\] (?<event>\S+)(?: (?<payload>.*))?$");
        Assert.Equal(("WARN", "agent_started"), (match.Groups["level"].Value, match.Groups["event"].Value));
        // device_token and the nested SessionToken are both masked despite their different casing,
        // while version passes through unchanged.
        Assert.Equal("""{"version":"1.2.3","device_token":"[REDACTED]","nested":{"SessionToken":"[REDACTED]"}}""", match.Groups["payload"].Value);
        Assert.EndsWith(" [INFO] ws_connected", lines[1]);
    }
}
