using System.Text.Json;
using TorraZo.Core.IO;
using TorraZo.Core.Time;

namespace TorraZo.Core.Runtime;

/// <summary>
/// <see cref="IReplayCache"/> kept in a JSON file (command id to first-seen UTC time), so a command seen
/// before a restart is still refused after it. Entries older than the TTL are dropped, and past
/// <c>maxEntries</c> the oldest go first.
/// </summary>
public sealed class PersistentReplayCache : IReplayCache
{
    private readonly string _path;
    private readonly IFileSystem _fileSystem;
    private readonly IClock _clock;
    private readonly TimeSpan _ttl;
    private readonly int _maxEntries;
    private readonly Dictionary<string, DateTimeOffset> _seen;
    private readonly object _lock = new();

    public PersistentReplayCache(string path, IFileSystem fileSystem, IClock clock, TimeSpan ttl, int maxEntries)
    {
        _path = path;
        _fileSystem = fileSystem;
        _clock = clock;
        _ttl = ttl;
        _maxEntries = maxEntries;
        _seen = Load();
    }

    public bool TryAdd(string commandId)
    {
        lock (_lock)
        {
            var now = _clock.UtcNow;
            foreach (var expired in _seen.Where(e => now - e.Value >= _ttl).Select(e => e.Key).ToList())
            {
                _seen.Remove(expired);
            }

            if (!_seen.TryAdd(commandId, now))
            {
                return false;
            }

            foreach (var oldest in _seen.OrderBy(e => e.Value).Take(_seen.Count - _maxEntries).Select(e => e.Key).ToList())
            {
                _seen.Remove(oldest);
            }

            Save();
            return true;
        }
    }

    public bool Remove(string commandId)
    {
        lock (_lock)
        {
            if (!_seen.Remove(commandId))
            {
                return false;
            }

            Save();
            return true;
        }
    }

    /// <summary>
    /// A missing or unreadable file starts an empty cache.
    /// </summary>
    private Dictionary<string, DateTimeOffset> Load()
    {
        try
        {
            if (_fileSystem.Exists(_path)
                && JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(_fileSystem.ReadAllText(_path)) is { } stored)
            {
                return new Dictionary<string, DateTimeOffset>(stored, StringComparer.Ordinal);
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }

        return new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Written to a temp file and moved into place, so a reader sees the old or the new file. A failed
    /// write keeps the in-memory entries, which still refuse repeats until the process exits.
    /// </summary>
    private void Save()
    {
        var tmpPath = $"{_path}.tmp";
        try
        {
            _fileSystem.WriteAllTextAndFlush(tmpPath, JsonSerializer.Serialize(_seen));
            _fileSystem.Move(tmpPath, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
