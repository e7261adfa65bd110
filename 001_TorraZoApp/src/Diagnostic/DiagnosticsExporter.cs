using TorraZo.Core.Credentials;
using TorraZo.Core.Logging;

namespace TorraZo.App.Diagnostic;

/// <summary>
/// Collects a bundle and uploads it with the stored session token; with no session, or when the
/// upload fails, moves the zip into the given folder (the Desktop) and reports it saved locally.
/// </summary>
internal sealed class DiagnosticsExporter : IDiagnosticsExporter
{
    private readonly IDiagnosticsCollector _collector;
    private readonly IDiagnosticsUploader _uploader;
    private readonly ICredentialStore _credentialStore;
    private readonly ILogger _logger;
    private readonly string _desktopFolder;

    public DiagnosticsExporter(
        IDiagnosticsCollector collector,
        IDiagnosticsUploader uploader,
        ICredentialStore credentialStore,
        ILogger logger,
        string desktopFolder)
    {
        _collector = collector;
        _uploader = uploader;
        _credentialStore = credentialStore;
        _logger = logger;
        _desktopFolder = desktopFolder;
    }

    public async Task<DiagnosticsExportResult> ExportAsync(IProgress<DiagnosticsPhase>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report(DiagnosticsPhase.Collecting);
        var bundle = await _collector.CollectAsync(cancellationToken);

        var sessionToken = _credentialStore.Get("session_token");
        if (string.IsNullOrEmpty(sessionToken))
        {
            _logger.Log(LogLevel.Info, "diagnostics_upload_skipped", new { reason = "no_session" });
            return SaveLocally(bundle);
        }

        progress?.Report(DiagnosticsPhase.Uploading);
        var outcome = await _uploader.TryUploadAsync(sessionToken, bundle.ZipPath, bundle.Metadata, cancellationToken);
        if (outcome.Status != DiagnosticsUploadStatus.Uploaded)
        {
            _logger.Log(LogLevel.Warn, "diagnostics_upload_failed", new { error = outcome.Error });
            return SaveLocally(bundle);
        }

        _logger.Log(LogLevel.Info, "diagnostics_uploaded", new { upload_id = outcome.UploadId });
        return new DiagnosticsExportResult(DiagnosticsExportStatus.Uploaded);
    }

    private DiagnosticsExportResult SaveLocally(DiagnosticsBundle bundle)
    {
        // Only the file name is logged: the folder path holds the Windows user name.
        var savedPath = Path.Combine(_desktopFolder, Path.GetFileName(bundle.ZipPath));
        File.Move(bundle.ZipPath, savedPath, overwrite: true);
        _logger.Log(LogLevel.Info, "diagnostics_saved_locally", new { file = Path.GetFileName(savedPath) });
        return new DiagnosticsExportResult(DiagnosticsExportStatus.SavedLocally, savedPath);
    }
}
