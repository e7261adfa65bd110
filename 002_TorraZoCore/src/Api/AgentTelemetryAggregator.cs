namespace TorraZo.Core.Api;

public interface IAgentTelemetryProvider
{
    AgentTelemetry GetSnapshot();

    // Called only after a poll round-trip SUCCEEDED. The aggregator uses it to ack queued
    // NIC telemetry; the no-op default keeps every other provider compiling.
    void MarkPollSucceeded()
    {
    }
}

// In-session rolling counters for the NIC-wake-query typed signals. A recorder hook
// increments a counter, and GetSnapshot merges the counts into the telemetry snapshot.
//
// Contract (why subtract, not zero): GetSnapshot only READS the counters and remembers what it
// included -- it never resets them. MarkPollSucceeded, called after a successful round-trip,
// subtracts exactly that included portion, so records that arrive between a snapshot and its
// acknowledgement are kept, and a failed round-trip leaves the queued counts for the next snapshot.
public sealed class AgentTelemetryAggregator : IAgentTelemetryProvider, IAgentNicWakeQueryTelemetryRecorder
{
    /// <summary>
    /// Supplies every snapshot field except the two NIC counters. It is also acknowledged before
    /// the local counters.
    /// </summary>
    private readonly IAgentTelemetryProvider _inner;
    private int _unackedNicWakeQueryFailedCount;
    private int _unackedNicWakeQueryFallbackUsedCount;
    // Count records included in the most recent GetSnapshot(); MarkPollSucceeded subtracts
    // exactly this set.
    private int _lastSnapshotNicWakeQueryFailedCount;
    private int _lastSnapshotNicWakeQueryFallbackUsedCount;
    private readonly object _lock = new();

    public AgentTelemetryAggregator(IAgentTelemetryProvider inner)
    {
        _inner = inner;
    }

    // IAgentNicWakeQueryTelemetryRecorder.
    public void RecordNicWakeQueryFailed()
    {
        lock (_lock)
        {
            _unackedNicWakeQueryFailedCount++;
        }
    }

    public void RecordNicWakeQueryFallbackUsed()
    {
        lock (_lock)
        {
            _unackedNicWakeQueryFallbackUsedCount++;
        }
    }

    // IAgentTelemetryProvider — merge the in-session counter into the live snapshot, leaving all
    // other fields (e.g. informational AgentVersion / LastError) exactly as the inner provider
    // produced them.
    public AgentTelemetry GetSnapshot()
    {
        // The inner snapshot is taken outside the lock, so recorder calls never wait on the inner
        // provider.
        var snapshot = _inner.GetSnapshot();
        lock (_lock)
        {
            // Each snapshot replaces the remembered set, so only the most recent snapshot is
            // acknowledged. Example: 3 failures recorded, the snapshot reports 3, 2 more arrive,
            // and the poll succeeds; the counter becomes 5 - 3 = 2.
            _lastSnapshotNicWakeQueryFailedCount = _unackedNicWakeQueryFailedCount;
            _lastSnapshotNicWakeQueryFallbackUsedCount = _unackedNicWakeQueryFallbackUsedCount;
            return snapshot with
            {
                NicWakeQueryFailedCount = _lastSnapshotNicWakeQueryFailedCount,
                NicWakeQueryFallbackUsedCount = _lastSnapshotNicWakeQueryFallbackUsedCount
            };
        }
    }

    public void MarkPollSucceeded()
    {
        _inner.MarkPollSucceeded();
        lock (_lock)
        {
            // Subtract ONLY the prior GetSnapshot()'s included set instead of zeroing -- counts
            // recorded after that snapshot must survive for the next one.
            _unackedNicWakeQueryFailedCount = Math.Max(0, _unackedNicWakeQueryFailedCount - _lastSnapshotNicWakeQueryFailedCount);
            // Math.Max keeps the counters from going below zero.
            _unackedNicWakeQueryFallbackUsedCount = Math.Max(0, _unackedNicWakeQueryFallbackUsedCount - _lastSnapshotNicWakeQueryFallbackUsedCount);
            // The remembered set is cleared so a second MarkPollSucceeded without a new snapshot
            // subtracts nothing.
            _lastSnapshotNicWakeQueryFailedCount = 0;
            _lastSnapshotNicWakeQueryFallbackUsedCount = 0;
        }
    }
}
