namespace TorraZo.App.Updater;

/// <summary>
/// App-side view of the latest release: its tag, its notes (which carry the asset checksums), its assets, and
/// whether the release has been halted.
/// </summary>
internal sealed record GitHubRelease(string TagName, string? Body, IReadOnlyList<GitHubReleaseAsset> Assets, bool Halt);
