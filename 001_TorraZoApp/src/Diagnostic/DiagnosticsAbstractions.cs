/*
 * Defines the diagnostics pipeline contracts: a collector builds a bundle, an exporter reports
 * progress through the collecting and uploading phases, and an uploader sends a zip file with a
 * session token and metadata.
 */
using TorraZo.Core.Api;

namespace TorraZo.App.Diagnostic;

internal enum DiagnosticsExportStatus
{
    Uploaded,
    SavedLocally,
}

internal enum DiagnosticsPhase
{
    Collecting,
    Uploading,
}

internal enum DiagnosticsUploadStatus
{
    Uploaded,
    Failed,
}

internal interface IDiagnosticsCollector
{
    /// <summary>
    /// A bundle is returned directly; the exporter's result instead reports whether it ended
    /// uploaded or saved locally.
    /// </summary>
    Task<DiagnosticsBundle> CollectAsync(CancellationToken cancellationToken = default);
}

internal interface IDiagnosticsExporter
{
    Task<DiagnosticsExportResult> ExportAsync(IProgress<DiagnosticsPhase>? progress = null, CancellationToken cancellationToken = default);
}

internal interface IDiagnosticsUploader
{
    Task<DiagnosticsUploadOutcome> TryUploadAsync(string sessionToken, string zipPath, DiagnosticsUploadMetadata metadata, CancellationToken cancellationToken = default);
}
