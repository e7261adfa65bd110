namespace TorraZo.Core.Diagnostics;

/// <summary>Sink for authoritative backend outcomes — API-call results and WebSocket-connect results — independent of any UI layer.</summary>
public interface IBackendOutcomeRecorder
{
    /// <summary>
    /// statusCode and detail default to null, so an outcome can be recorded without them.
    /// </summary>
    void RecordApiCall(string endpoint, bool success, int? statusCode = null, string? detail = null);

    void AnnotateLastApiCall(string endpoint, string detail);

    void RecordWebSocketConnect(bool connected, string? detail = null);
}
