using System.Collections.Concurrent;
using System.Text.Json;
using TorraZo.Core.IO;
using TorraZo.Core.Logging;
using TorraZo.Core.Time;

namespace TorraZo.Core.Configuration;

public sealed partial class ConfigStore
{
    /// <summary>
    /// Static, so all instances in this process share one lock per file. It does not coordinate
    /// across processes, and entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> PathLocks = new();
    /// <summary>
    /// The naming policy fixes the on-disk key names. Changing it would stop existing files from
    /// matching their properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    private readonly string _path;
    private readonly IClock _clock;
    private readonly IFileSystem _fs;
    private readonly ILogger? _logger;

    public ConfigStore(string path, IClock clock, IFileSystem? fileSystem = null, ILogger? logger = null)
    {
        _path = path;
        _clock = clock;
        _fs = fileSystem ?? new RealFileSystem();
        _logger = logger;
    }

    public bool Exists() => _fs.Exists(_path);

    public AgentConfig Load()
    {
        if (!_fs.Exists(_path))
        {
            // Absence is observable rather than a silent no-op.
            _logger?.Log(LogLevel.Info, "config_not_found_using_defaults", new { path = _path });
            return AgentConfig.Default;
        }

        var json = ReadAllTextWithRetry();
        try
        {
            // A literal JSON null also yields the defaults. Only JsonException quarantines the
            // file; other exceptions propagate.
            return JsonSerializer.Deserialize<AgentConfig>(json, JsonOptions) ?? AgentConfig.Default;
        }
        catch (JsonException ex)
        {
            // Do not crash and do not treat as healthy defaults: preserve the damaged file for
            // diagnostics and observe it. The next SAVE still proceeds (the replacement write
            // supersedes the quarantined original).
            QuarantineCorruptFile(ex);
            return AgentConfig.Default;
        }
    }

    // A read can land on a transient sharing/access failure while another writer replaces the
    // file, so ReadAllText here is retried with a short bounded backoff rather than (mis)treated
    // as "device not configured" on the first transient failure.
    private string ReadAllTextWithRetry()
    {
        const int maxAttempts = 12;
        // The waits are 5, 10, ... 55 ms across 11 retries (330 ms in total). The 12th failure, or
        // any other exception type, propagates.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return _fs.ReadAllText(_path);
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < maxAttempts)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(5 * attempt));
            }
        }
    }

    // Load-mutate-save while holding the same per-path lock as Save(), so no concurrent Update
    // call can interleave a stale read -> write.
    public AgentConfig Update(Func<AgentConfig, AgentConfig> transform)
    {
        ArgumentNullException.ThrowIfNull(transform, nameof(transform));
        // This is the same key and lock object that Save uses.
        var gate = PathLocks.GetOrAdd(NormalizeLockPath(_path), _ => new object());
        lock (gate)
        {
            var current = Load();
            var next = transform(current);
            // When transform returns an equal config, nothing is written.
            if (!next.Equals(current))
            {
                // Save locks the same gate again on this thread. Monitor locks are reentrant, so
                // this nests rather than deadlocks.
                Save(next);
            }

            return next;
        }
    }

    public void Save(AgentConfig config)
    {
        // Clearing SetupComplete on a configured device that is marked complete on disk is
        // logged with the caller's stack so an unintended reset can be traced.
        if (!config.SetupComplete && !string.IsNullOrEmpty(config.DeviceId) && _logger is not null &&
            (ReadOnDiskSetupComplete() == true))
        {
            _logger.Log(LogLevel.Warn, "config_setup_complete_cleared", new { path = _path, device_id = config.DeviceId, caller_stack = Environment.StackTrace });
        }

        // Unique temp-file name (Guid) makes a standalone Save safe even without the lock; the lock
        // makes the move into place atomic relative to any concurrent Save/Update of this path.
        var tmpPath = $"{_path}.{Guid.NewGuid():N}.tmp";
        var json = JsonSerializer.Serialize(config, JsonOptions);
        // The temp file is written and flushed outside the lock, so only the move is serialised
        // between writers.
        _fs.WriteAllTextAndFlush(tmpPath, json);
        try
        {
            var gate = PathLocks.GetOrAdd(NormalizeLockPath(_path), _ => new object());
            lock (gate)
            {
                MoveIntoPlaceWithRetry(tmpPath);
            }
        }
        catch
        {
            // Clean up the orphaned temp before rethrowing so a failed write does not
            // leak a sibling file next to the config.
            try
            {
                // IOException during cleanup is swallowed so the original failure is the one
                // rethrown.
                _fs.DeleteIfExists(tmpPath);
            }
            catch (IOException)
            {
            }

            throw;
        }
    }

    private static string NormalizeLockPath(string path) =>
        // Full (not relative) path so the same config file is always one logical lock key
        // regardless of working directory.
        Path.GetFullPath(path);

    // Win32 MoveFileEx can transiently fail while a replacement process still releases the prior
    // explicit file handle. Retry bounded, short sleeps rather than failing save visibility.
    private void MoveIntoPlaceWithRetry(string tmpPath)
    {
        const int maxAttempts = 12;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // overwrite: true replaces the current config in a single move, so readers see
                // either the old file or the new one.
                _fs.Move(tmpPath, _path, overwrite: true);
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < maxAttempts)
            {
                Thread.Sleep(TimeSpan.FromMilliseconds(5 * attempt));
                continue;
            }

            return;
        }
    }

    // Move unparsable bytes aside (name carries UTC timestamp + distinguishing nonce so
    // same-millisecond corrupt events cannot collide) rather than crashing or silently defaulting.
    private void QuarantineCorruptFile(JsonException cause)
    {
        // Millisecond timestamp from the injected clock, so tests control the quarantine name.
        var utc = _clock.UtcNow.ToString("yyyyMMddHHmmssfff");
        var nonce = Guid.NewGuid().ToString("N")[..8];
        var quarantinePath = $"{_path}.corrupt-{utc}-{nonce}";
        _logger?.Log(LogLevel.Warn, "config_quarantined_corrupt", new { path = _path, quarantine_path = quarantinePath, error = cause.Message });
        try
        {
            // overwrite: false never replaces an earlier quarantine file. If the move fails, the
            // corrupt file stays in place and Load still returns the defaults.
            _fs.Move(_path, quarantinePath, overwrite: false);
        }
        catch (IOException ex)
        {
            _logger?.Log(LogLevel.Warn, "config_quarantine_failed", new { path = _path, error = ex.Message });
        }
    }
}
