namespace TorraZo.Core.Api;

/// <summary>Sink for NIC-wake query resilience telemetry observed by <see cref="ApiClient"/>.</summary>
public interface IAgentNicWakeQueryTelemetryRecorder
{
    /// <summary>
    /// Separate hooks for a failed NIC-wake query and for using the fallback.
    /// </summary>
    void RecordNicWakeQueryFailed();

    void RecordNicWakeQueryFallbackUsed();
}
