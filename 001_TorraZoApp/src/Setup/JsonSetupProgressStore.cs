/*
 * Stores setup progress as a single snake_case JSON file through an injectable file system. Load
 * treats a missing file and malformed JSON alike, returning null for both. Save overwrites the
 * whole file, and Delete removes it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorraZo.Core.IO;
using TorraZo.Core.Time;

namespace TorraZo.App.Setup;

internal sealed class JsonSetupProgressStore : ISetupProgressStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower)
        }
    };

    private readonly string _path;
    private readonly IClock _clock;
    private readonly IFileSystem _fileSystem;

    public JsonSetupProgressStore(string path, IClock clock, IFileSystem? fileSystem = null)
    {
        _path = path;
        _clock = clock;
        _fileSystem = fileSystem ?? new RealFileSystem();
    }

    public SetupProgressSnapshot? Load()
    {
        if (!_fileSystem.Exists(_path))
            return null;

        // Only malformed JSON is swallowed here; read errors raised by the file system still reach
        // the caller.
        try
        {
            var json = _fileSystem.ReadAllText(_path);
            // JSON that is the literal null also deserializes to null, so callers must handle null
            // even when the file exists.
            return JsonSerializer.Deserialize<SetupProgressSnapshot>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(SetupProgressSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The caller's Timestamp is discarded; the stored time always comes from the injected
        // clock, which lets tests fix it.
        var stamped = snapshot with { Timestamp = _clock.UtcNow };
        var json = JsonSerializer.Serialize(stamped, JsonOptions);
        _fileSystem.WriteAllTextAndFlush(_path, json);
    }

    public void Delete() => _fileSystem.DeleteIfExists(_path);
}
