using System.Text.Json;
using System.Text.Json.Serialization;
using TorraZo.Core.IO;
using TorraZo.Core.Logging;

namespace TorraZo.App.Updater;

/// <summary>
/// Keeps the one update breadcrumb as JSON beside the agent's other files. The breadcrumb is a best-effort
/// marker: a failed write or an unreadable file is logged and never stops the updater.
/// </summary>
internal sealed class FileUpdateBreadcrumbStore : IUpdateBreadcrumbStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower)
        }
    };

    private readonly string _path = Path.Combine(AppPaths.AppDirectory, "update-breadcrumb.json");
    private readonly IFileSystem _fileSystem = new RealFileSystem();
    private readonly ILogger _logger;

    public FileUpdateBreadcrumbStore(ILogger logger)
    {
        _logger = logger;
    }

    public void Write(UpdateBreadcrumb breadcrumb)
    {
        try
        {
            _fileSystem.WriteAllTextAndFlush(_path, JsonSerializer.Serialize(breadcrumb, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Log(LogLevel.Warn, "update_breadcrumb_write_failed", new { path = _path, error = ex.GetType().Name });
        }
    }

    /// <summary>Null when no breadcrumb exists or the file cannot be read as one.</summary>
    public UpdateBreadcrumb? Read()
    {
        try
        {
            return _fileSystem.Exists(_path)
                ? JsonSerializer.Deserialize<UpdateBreadcrumb>(_fileSystem.ReadAllText(_path), JsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.Log(LogLevel.Warn, "update_breadcrumb_read_failed", new { path = _path, error = ex.GetType().Name });
            return null;
        }
    }

    public void Clear()
    {
        try
        {
            _fileSystem.DeleteIfExists(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Log(LogLevel.Warn, "update_breadcrumb_clear_failed", new { path = _path, error = ex.GetType().Name });
        }
    }
}
