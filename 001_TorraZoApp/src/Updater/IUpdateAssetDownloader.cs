/*
 * Seam for streaming a release asset to a file path.
 */
namespace TorraZo.App.Updater;

internal interface IUpdateAssetDownloader
{
    Task DownloadAsync(
        Uri downloadUri,
        string destinationPath,
        IProgress<DownloadProgress> progress,
        CancellationToken cancellationToken);
}
