namespace TorraZo.App.Diagnostic;

/// <summary>
/// Result of one upload attempt: the server's upload id when uploaded, the exception type name
/// when failed.
/// </summary>
internal sealed record DiagnosticsUploadOutcome(DiagnosticsUploadStatus Status, string? UploadId = null, string? Error = null);
