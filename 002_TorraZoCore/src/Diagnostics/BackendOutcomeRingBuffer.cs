using TorraZo.Core.Time;

namespace TorraZo.Core.Diagnostics;

/// <summary>
/// Thread-safe FIFO ring buffer of backend outcomes. The default capacity
/// of 20 bounds both the memory footprint and the line count of the
/// diagnostics export. Detail strings are truncated to 200 characters and
/// stripped of newlines so a malformed exception trace can't break the
/// export's per-line formatting.
/// </summary>
public sealed class BackendOutcomeRingBuffer : IBackendOutcomeRecorder, IBackendOutcomeSource
{
    public const int DefaultCapacity = 20;
    internal const int MaxDetailLength = 200;

    private readonly int _capacity;
    private readonly IClock _clock;
    private readonly System.Collections.Generic.Queue<BackendOutcome> _items;
    private readonly object _lock = new();

    public BackendOutcomeRingBuffer(IClock? clock = null, int capacity = DefaultCapacity)
    {
        // A zero capacity would evict every entry as soon as it was added.
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity), capacity, "Capacity must be positive.");
        _capacity = capacity;
        _clock = clock ?? new SystemClock();
        _items = new System.Collections.Generic.Queue<BackendOutcome>(capacity);
    }

    public void RecordApiCall(string endpoint, bool success, int? statusCode = null, string? detail = null)
        => Add(new BackendOutcome(
            Timestamp: _clock.UtcNow,
            Kind: BackendOutcomeKind.ApiCall,
            Success: success,
            StatusCode: statusCode,
            Detail: Normalize(detail),
            Endpoint: endpoint));

    /// <remarks>
    /// Find the oldest unannotated ApiCall for <paramref name="endpoint"/>
    /// and set its Detail to the (truncated/stripped) value. No-op when no
    /// matching unannotated entry exists in the buffer.
    /// </remarks>
    public void AnnotateLastApiCall(string endpoint, string detail)
    {
        var normalized = Normalize(detail);
        // Null or empty detail returns before locking, so annotation can never clear an existing
        // Detail.
        if (normalized is null) return;
        lock (_lock)
        {
            // Snapshot to a list so an entry can be replaced without disturbing the queue order.
            var items = _items.ToList();
            for (int i = 0; i < items.Count; i++)
            {
                var entry = items[i];
                if (entry.Kind != BackendOutcomeKind.ApiCall) continue;
                // An entry recorded with a detail counts as annotated and is never overwritten.
                // Because of this, annotations fill the oldest open entry first.
                if (entry.Detail is not null) continue; // already annotated
                if (!string.Equals(entry.Endpoint, endpoint, StringComparison.Ordinal)) continue;
                items[i] = entry with { Detail = normalized };
                // The queue is rebuilt in the same order, which is O(capacity) while holding the
                // lock.
                _items.Clear();
                foreach (var updated in items) _items.Enqueue(updated);
                return;
            }
        }
    }

    public void RecordWebSocketConnect(bool connected, string? detail = null)
        => Add(new BackendOutcome(
            Timestamp: _clock.UtcNow,
            Kind: BackendOutcomeKind.WebSocketConnect,
            Success: connected,
            StatusCode: null,
            Detail: Normalize(detail),
            Endpoint: null));

    public IReadOnlyList<BackendOutcome> Snapshot()
    {
        // A copy is returned so callers can iterate without holding the lock.
        lock (_lock) return _items.ToList();
    }

    private void Add(BackendOutcome outcome)
    {
        lock (_lock)
        {
            // The oldest entry is evicted after enqueueing, so with capacity 20 the 21st record
            // drops the first.
            _items.Enqueue(outcome);
            while (_items.Count > _capacity) _items.Dequeue();
        }
    }

    /// <summary>
    /// Strips newlines/carriage returns and caps the string at
    /// <see cref="MaxDetailLength"/>. Calling with null or empty returns null.
    /// </summary>
    private static string? Normalize(string? detail)
    {
        if (string.IsNullOrEmpty(detail)) return null;
        // Each CR and LF becomes a space, so CRLF turns into two spaces. Only then is the result
        // cut, so a 250-character detail keeps its first 200 characters.
        var sanitized = detail.Replace('\r', ' ').Replace('\n', ' ');
        return sanitized.Length > MaxDetailLength ? sanitized[..MaxDetailLength] : sanitized;
    }
}
