/*
 * Seam for reading the newest published release.
 */
using TorraZo.Core.Updater;

namespace TorraZo.App.Updater;

internal interface IGitHubReleaseClient
{
    Task<GitHubRelease> GetLatestAsync(CancellationToken cancellationToken);
}
