namespace TorraZo.App.Updater;

/// <summary>
/// App-side view of a GitHub release asset: its name and download URL.
/// </summary>
internal sealed record GitHubReleaseAsset(string Name, Uri DownloadUrl);
