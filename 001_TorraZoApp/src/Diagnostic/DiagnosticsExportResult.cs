namespace TorraZo.App.Diagnostic;

/// <summary>How an export ended; <paramref name="SavedPath"/> is the local zip when it was saved instead of uploaded.</summary>
internal sealed record DiagnosticsExportResult(DiagnosticsExportStatus Status, string? SavedPath = null);
