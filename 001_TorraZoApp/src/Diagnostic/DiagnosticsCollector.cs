/*
 * Writes a timestamped zip into the configured output directory. The zip holds six JSON entries
 * (manifest, state status, adapters, check results, backend outcomes, event summary) and copies of
 * the agent log and its numbered segments. In those copies, each provided secret string is
 * replaced with "[REDACTED]". CollectAsync enumerates adapters and resolves the state snapshot
 * once, then reuses both for the checks, the manifest and the upload metadata. Every JSON entry
 * goes through WriteJsonEntry, so SensitiveFieldRedactor sees each tree before it becomes text.
 * Adapter, state and check failures become recorded markers, and IOException on a log file skips
 * that file instead of aborting the bundle.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TorraZo.App.Setup;
using TorraZo.Core.Api;
using TorraZo.Core.Diagnostics;
using TorraZo.Core.Logging;
using TorraZo.Core.Network;
using TorraZo.Core.Time;

namespace TorraZo.App.Diagnostic;

/// <summary>
/// Builds the privacy-safe support bundle: sanitized diagnostics, redacted logs, a bounded
/// rollup of recent lifecycle events, and the metadata headers for upload.
/// </summary>
internal sealed partial class DiagnosticsCollector : IDiagnosticsCollector
{
    // Schema 2: per-session rollup of event counts by level.
    private const string ManifestSchemaVersion = "2";
    /// <summary>
    /// When this event name appears in a log line, BuildEventSummaryAsync opens a new session
    /// bucket.
    /// </summary>
    private const string AgentStartedEvent = "agent_started";
    /// <summary>
    /// Limit for the version, OS and adapter-name metadata values; Cap keeps only the first 64
    /// characters of a longer value.
    /// </summary>
    private const int HeaderFieldCap = 64;
    /// <summary>
    /// Limit for the formatted last error; a 250-character "endpoint:status:detail" string keeps
    /// its first 200 characters.
    /// </summary>
    private const int LastErrorCap = 200;
    /// <summary>
    /// Sharing read, write and delete lets the log be opened while another handle still writes to
    /// it or renames it during rotation.
    /// </summary>
    internal const FileShare LogReadShare = FileShare.Read | FileShare.Write | FileShare.Delete;

    /// <summary>
    /// Used both to build the node and to render it after redaction, so output is indented and
    /// enums appear as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly INetworkAdapterEnumerator _adapters;
    private readonly IDiagnosticService _diagnostics;
    private readonly IBackendOutcomeSource _outcomes;
    private readonly DiagnosticsCollectorOptions _options;
    private readonly IClock _clock;
    /// <summary>
    /// When absent, the secret list is empty and log lines are copied unchanged.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>>? _secretsProvider;
    /// <summary>
    /// When absent, state.json records the reason "no_state_provider" and the selected-adapter
    /// check is null.
    /// </summary>
    private readonly Func<DiagnosticsStateSnapshot?>? _stateProvider;

    public DiagnosticsCollector(
        INetworkAdapterEnumerator adapters,
        IDiagnosticService diagnostics,
        IBackendOutcomeSource outcomes,
        DiagnosticsCollectorOptions options,
        IClock clock,
        Func<IReadOnlyCollection<string>>? secretsProvider = null,
        Func<DiagnosticsStateSnapshot?>? stateProvider = null)
    {
        _adapters = adapters;
        _diagnostics = diagnostics;
        _outcomes = outcomes;
        _options = options;
        _clock = clock;
        _secretsProvider = secretsProvider;
        _stateProvider = stateProvider;
    }

    public async Task<DiagnosticsBundle> CollectAsync(CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_options.OutputDirectory);
        // The name is only precise to the second; FileMode.Create below replaces any existing file
        // with the same name.
        var zipPath = Path.Combine(
            _options.OutputDirectory,
            $"wov-diagnostics-{_clock.UtcNow:yyyyMMdd-HHmmss}.zip");

        // Enumerated once, so the manifest count, the checks and the metadata header all describe
        // the same adapter list.
        var adapters = SafeEnumerateAdapters();
        var (state, stateStatus) = ResolveState();
        // Both usings close before the bundle is returned, so the zip's directory is written and
        // the file is complete when the caller gets zipPath.
        using (var zipStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create))
        {
            WriteJsonEntry(
                zip,
                "manifest.json",
                new BundleManifest(ManifestSchemaVersion, _clock.UtcNow.ToString("o"), _options.AgentVersion, _options.OsDescription, adapters.Count));
            // stateStatus is either the snapshot itself or an object with Unavailable set and a
            // reason.
            WriteJsonEntry(zip, "state.json", stateStatus);
            WriteJsonEntry(zip, "network-adapters.json", adapters);
            WriteJsonEntry(zip, "diagnostic-checks.json", await CollectChecksAsync(adapters, state, cancellationToken));
            WriteJsonEntry(zip, "backend-outcomes.json", _outcomes.Snapshot());
            WriteJsonEntry(zip, "event-summary.json", await BuildEventSummaryAsync(cancellationToken));
            // Log copies come after all JSON entries, inside the same archive.
            await CopyLogsAsync(zip, cancellationToken);
        }

        // Metadata reuses the adapter list from the start of collection rather than enumerating
        // again.
        return new DiagnosticsBundle(zipPath, BuildMetadata(adapters));
    }

    /// <summary>
    /// Capture the provider snapshot. The returned status object carries no raw
    /// error text, only the exception type name.
    /// </summary>
    private (DiagnosticsStateSnapshot? state, object status) ResolveState()
    {
        // Separate reasons distinguish a missing provider from one that returned null.
        if (_stateProvider is null)
        {
            return (null, new { Unavailable = true, Reason = "no_state_provider" });
        }

        try
        {
            var snapshot = _stateProvider();
            return snapshot is null
                ? (null, new { Unavailable = true, Reason = "state_unavailable" })
                : (snapshot, snapshot);
        }
        catch (Exception exception)
        {
            // Only the exception type name is kept, for example "InvalidOperationException", with
            // no message text.
            return (null, new { Unavailable = true, Reason = exception.GetType().Name });
        }
    }

    /// <summary>
    /// Compare the provider's selected adapter MAC against the enumeration the collector
    /// already holds.
    /// </summary>
    private static object? BuildSelectedAdapterCheck(
        IReadOnlyList<NetworkAdapter> adapters,
        DiagnosticsStateSnapshot? state)
    {
        // A null state or an empty MAC yields null, which serializes as a null SelectedAdapter.
        var selectedMac = state?.SelectedAdapterMac;
        if (string.IsNullOrEmpty(selectedMac))
        {
            return null;
        }

        // The comparison ignores case, so "AA-BB" matches "aa-bb"; if several adapters share the
        // MAC, the first wins.
        var match = adapters.FirstOrDefault(a => string.Equals(a.MacAddress, selectedMac, StringComparison.OrdinalIgnoreCase));
        // Healthy requires both IsUp and IsWakeCapable; a MAC absent from the list reports every
        // flag as false.
        return match is null
            ? new { Mac = selectedMac, Present = false, IsUp = false, IsWakeCapable = false, Healthy = false }
            : new { Mac = selectedMac, Present = true, IsUp = match.IsUp, IsWakeCapable = match.IsWakeCapable, Healthy = match.IsUp && match.IsWakeCapable };
    }

    private DiagnosticsUploadMetadata BuildMetadata(IReadOnlyList<NetworkAdapter> adapters)
    {
        // This uses the same selection rule as CollectChecksAsync, so the header names the adapter
        // the checks ran against. It is null when the list is empty.
        var adapter = adapters.FirstOrDefault(a => a.IsWakeCapable) ?? adapters.FirstOrDefault();
        return new DiagnosticsUploadMetadata(
            Cap(_options.AgentVersion, HeaderFieldCap),
            Cap(_options.OsDescription, HeaderFieldCap),
            Cap(adapter?.Name, HeaderFieldCap),
            Cap(FormatLastError(), LastErrorCap));
    }

    /// <summary>
    /// Most recent failed backend exchange as "endpoint:status:detail" or "ws_connect:detail".
    /// </summary>
    private string? FormatLastError()
    {
        // This takes the last failing entry in the order Snapshot returns.
        var last = _outcomes.Snapshot().LastOrDefault(o => !o.Success);
        // A null last, meaning no failed outcome, gives null, and Cap turns that into an omitted
        // header; an ApiCall failure with status 503 and detail "timeout" becomes
        // "{endpoint}:503:timeout".
        return last?.Kind switch
        {
            BackendOutcomeKind.ApiCall => $"{last.Endpoint}:{last.StatusCode}:{last.Detail}",
            BackendOutcomeKind.WebSocketConnect => $"ws_connect:{last.Detail}",
            _ => null,
        };
    }

    private static string? Cap(string? value, int max) =>
        string.IsNullOrEmpty(value) ? null : (value.Length <= max ? value : value[..max]);

    private IReadOnlyList<NetworkAdapter> SafeEnumerateAdapters()
    {
        try
        {
            // Whatever the enumerator returns is used as is; only a thrown exception is replaced
            // by an empty list.
            return _adapters.Enumerate();
        }
        catch (Exception)
        {
            // Diagnostics must not fail entirely when adapter enumeration fails.
            return [];
        }
    }

    /// <summary>
    /// Run the diagnostic checks against the first wake-capable adapter, falling back to the
    /// first adapter when nothing is wake-capable. The selected-adapter check derived from
    /// <paramref name="state"/> is included alongside the results.
    /// </summary>
    private async Task<object> CollectChecksAsync(
        IReadOnlyList<NetworkAdapter> adapters,
        DiagnosticsStateSnapshot? state,
        CancellationToken cancellationToken)
    {
        var selectedAdapter = BuildSelectedAdapterCheck(adapters, state);
        // With adapters [A not wake-capable, B wake-capable], B is chosen; if none is
        // wake-capable, A is chosen.
        var target = adapters.FirstOrDefault(a => a.IsWakeCapable) ?? adapters.FirstOrDefault();
        if (target is null)
        {
            return new { Skipped = "no network adapter", SelectedAdapter = selectedAdapter };
        }

        try
        {
            // Only the target's name and alias are passed to the diagnostic service.
            var results = await _diagnostics.EvaluateAsync(
                target.Name,
                target.Alias,
                cancellationToken);

            return new { Adapter = target.Name, Checks = results, SelectedAdapter = selectedAdapter };
        }
        catch (Exception exception)
        {
            // A failed evaluation records the exception type name in place of the check results.
            return new { Adapter = target.Name, Error = exception.GetType().Name, SelectedAdapter = selectedAdapter };
        }
    }

    private async Task CopyLogsAsync(ZipArchive zip, CancellationToken cancellationToken)
    {
        // String.Replace throws on an empty search string, so empty entries are dropped.
        // Duplicates are removed, and the provider is invoked once per collection.
        var secrets = (_secretsProvider?.Invoke() ?? [])
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        foreach (var path in EnumerateLogPaths())
        {
            // Missing numbered segments are skipped without an entry.
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                // The entry is named after the file alone, for example "agent.log.2".
                var entry = zip.CreateEntry(Path.GetFileName(path), CompressionLevel.Optimal);
                await using var source = new FileStream(
                    path, FileMode.Open, FileAccess.Read, LogReadShare);
                using var reader = new StreamReader(source);
                await using var destination = entry.Open();
                await using var writer = new StreamWriter(destination);
                string? line;
                // Copying line by line keeps memory bounded. Redaction matches only within a
                // single line, and line endings are rewritten by the StreamWriter.
                while ((line = await reader.ReadLineAsync(cancellationToken)) is not null)
                {
                    await writer.WriteLineAsync(Scrub(line, secrets));
                }
            }
            catch (IOException)
            {
                // Skip unreadable file and continue.
            }
        }
    }

    /// <summary>
    /// Secrets are replaced in list order, each pass working on the previous result.
    /// </summary>
    private static string Scrub(string line, IReadOnlyList<string> secrets)
    {
        foreach (var secret in secrets)
        {
            line = line.Replace(secret, "[REDACTED]", StringComparison.Ordinal);
        }

        return line;
    }

    /// <summary>
    /// For "agent.log" this yields "agent.log", then "agent.log.1" through "agent.log.3"; callers
    /// check existence themselves.
    /// </summary>
    private IEnumerable<string> EnumerateLogPaths()
    {
        yield return _options.AgentLogPath;
        for (var i = 1; i <= 3; i++)
        {
            yield return $"{_options.AgentLogPath}.{i}";
        }
    }

    /// <summary>
    /// Matches the fixed "{ts} [{level}] {event}[ {json}]" layout of the agent log. Lines that
    /// do not match (blank, truncated, or from an older schema) are ignored rather than dumped
    /// verbatim.
    /// </summary>
    [GeneratedRegex(@"^(?<ts>\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}\.\d{3}Z) \[(?<level>[A-Z]+)\] (?<event>\S+)(?: (?<payload>.*))?$")]
    private static partial Regex LogLineRegex();

    /// <summary>
    /// Rolls every retained log file up into <see cref="EventSummary"/>, oldest segment first
    /// so sessions come out chronologically even when a start rotated to a fresh file.
    /// Streaming means multi-megabyte debug logs never land in memory.
    /// </summary>
    private async Task<EventSummary> BuildEventSummaryAsync(CancellationToken cancellationToken)
    {
        var sessions = new List<SessionAccumulator>();
        SessionAccumulator? current = null;

        // Reversed, the order runs .3, .2, .1 and then the base file, which treats higher numbers
        // as older segments.
        foreach (var path in EnumerateLogPaths().Reverse())
        {
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                await using var source = new FileStream(
                    path, FileMode.Open, FileAccess.Read, LogReadShare);
                using var reader = new StreamReader(source);
                string? line;
                while ((line = await reader.ReadLineAsync(cancellationToken)) is not null)
                {
                    var match = LogLineRegex().Match(line);
                    // Lines without the timestamp, bracketed uppercase level and event name
                    // contribute nothing to any count.
                    if (!match.Success)
                    {
                        continue;
                    }

                    var level = match.Groups["level"].Value;
                    var eventName = match.Groups["event"].Value;
                    // current survives across files, so a session started in .2 keeps collecting
                    // lines from .1 until the next agent_started.
                    if (eventName == AgentStartedEvent)
                    {
                        current = new SessionAccumulator(
                            TryReadVersion(match.Groups["payload"].Success ? match.Groups["payload"].Value : null),
                            match.Groups["ts"].Value);
                        sessions.Add(current);
                    }
                    else if (current is null)
                    {
                        // Orphaned events with no enclosing start (for example the first run
                        // rotated the original start away) still get a bucket so their
                        // Error/Fatal counts survive instead of being dropped silently.
                        current = new SessionAccumulator(null, null);
                        sessions.Add(current);
                    }

                    // The agent_started line itself is counted in the session it opens, under its
                    // own level.
                    current.Record(eventName, level);
                }
            }
            catch (IOException)
            {
                // Skip unreadable file and continue.
            }
        }

        // Sessions appear in the order they were opened, an orphan bucket first if one was
        // created.
        return new EventSummary(sessions.Select(s => s.ToRollup()).ToList());
    }

    /// <summary>
    /// This returns the first property named version, ignoring case, whose value is a string. For
    /// example, {"Version":"1.4"} gives "1.4", while {"version":3} is skipped and the method gives
    /// null. A non-object payload or invalid JSON also gives null.
    /// </summary>
    private static string? TryReadVersion(string? payload)
    {
        if (string.IsNullOrEmpty(payload))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "version", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.String)
                {
                    return property.Value.GetString();
                }
            }
        }
        catch (JsonException)
        {
            // Payload is untrusted; never let a version read break diagnostics collection.
        }

        return null;
    }

    private static void WriteJsonEntry(ZipArchive zip, string entryName, object value)
    {
        // The value goes to a node so the redactor can edit the tree before it becomes text; a
        // null node is written as "null".
        var node = JsonSerializer.SerializeToNode(value, JsonOptions);
        SensitiveFieldRedactor.Redact(node);
        var json = node?.ToJsonString(JsonOptions) ?? "null";
        // Disposing the writer flushes and closes the entry stream, which must happen before the
        // next CreateEntry because a create-mode archive allows one open entry at a time.
        using var writer = new StreamWriter(zip.CreateEntry(entryName, CompressionLevel.Optimal).Open());
        writer.Write(json);
    }

    private sealed record BundleManifest(
        string SchemaVersion,
        string CollectedAt,
        string AgentVersion,
        string? OsDescription,
        int AdapterCount);

    private sealed record EventSummary(IReadOnlyList<SessionRollup> Sessions);

    /// <summary>
    /// Events maps each event name to a per-level count.
    /// </summary>
    private sealed record SessionRollup(
        string? Version,
        string? StartedAt,
        IReadOnlyDictionary<string, Dictionary<string, int>> Events);

    /// <summary>Counts events and levels within exactly one agent lifetime.</summary>
    private sealed class SessionAccumulator
    {
        private readonly string? _version;
        private readonly string? _startedAt;
        /// <summary>
        /// Keys are ordinal, so event names differing only in case are counted separately.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>> _events = new(StringComparer.Ordinal);

        public SessionAccumulator(string? version, string? startedAt)
        {
            _version = version;
            _startedAt = startedAt;
        }

        public void Record(string eventName, string level)
        {
            if (!_events.TryGetValue(eventName, out var levels))
            {
                levels = new Dictionary<string, int>(StringComparer.Ordinal);
                _events[eventName] = levels;
            }

            // The first occurrence of a level stores 1 and each later one adds 1.
            levels[level] = levels.TryGetValue(level, out var count) ? count + 1 : 1;
        }

        /// <summary>
        /// The rollup receives the live dictionary, not a copy, so it is built only after all
        /// reading has finished.
        /// </summary>
        public SessionRollup ToRollup() => new(_version, _startedAt, _events);
    }
}
