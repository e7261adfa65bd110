/*
 * Copies a stream in chunks of up to 81,920 bytes and reports running totals. A report of zero is
 * sent before any read, and a new one follows each written chunk. Copying ends when ReadAsync
 * returns 0. Flushing and disposing the destination are left to the caller.
 */
namespace TorraZo.App.Updater;

/// <summary>
/// Copies a source stream to a destination in fixed-size chunks, reporting cumulative bytes after each
/// chunk. Extracted from the HTTP download path so the copy/read/progress loop is unit-testable against
/// in-memory streams — the HTTP response and scratch-file lifecycle stay in
/// <see cref="HttpUpdateAssetDownloader"/>.
/// </summary>
internal static class StreamProgressCopier
{
    /// <summary>
    /// This size stays below the 85,000-byte large-object-heap threshold.
    /// </summary>
    private const int BufferSize = 81920;

    public static async Task CopyAsync(
        Stream source,
        Stream destination,
        long? totalBytes,
        IProgress<DownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new DownloadProgress(0, totalBytes));

        var buffer = new byte[BufferSize];
        long bytesRead = 0;
        int read;

        // A read may return fewer bytes than the buffer holds. For example, 200,000 bytes read as
        // 81,920, 81,920 and 36,160 give reports of 0, 81,920, 163,840 and 200,000.
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

            bytesRead += read;
            progress?.Report(new DownloadProgress(bytesRead, totalBytes));
        }
    }
}
