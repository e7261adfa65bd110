/*
 * Writes each log entry to one file, reopening it in append mode on every call and passing the
 * message to a RedactingLogger over that stream. I/O and access errors are swallowed, so a failed
 * write never reaches the caller.
 */
using System.IO;
using TorraZo.Core.Logging;

namespace TorraZo.App.Host;

// Bootstrap logger that always keeps a local .log sink for diagnostics.
sealed class BootstrapAgentLogger : ILogger
{
    private readonly string _path;

    public BootstrapAgentLogger(string path) => _path = path;

    public void Log(LogLevel level, string message, object? payload = null)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            using var stream = new FileStream(
                _path,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read | FileShare.Delete);
            using var writer = new StreamWriter(stream) { AutoFlush = true };
            new RedactingLogger(writer).Log(level, message, payload);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
