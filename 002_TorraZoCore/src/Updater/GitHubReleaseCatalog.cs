using System.IO;
using System.Text.RegularExpressions;

namespace TorraZo.Core.Updater;

/// <summary>
/// Central definition for the public release feed and the release artifact host.
/// </summary>
public static class GitHubReleaseCatalog
{
    public const string RepositoryOwner = "example-owner";
    public const string RepositoryName = "torrazo";

    private static readonly string RepositorySlug = $"{RepositoryOwner}/{RepositoryName}";

    /// <summary>
    /// Location of the latest release manifest on the release host.
    /// </summary>
    public static Uri LatestReleaseApiUri { get; } =
        new("https://release-bucket.example/latest/releases.json");

    /// <summary>
    /// Public repository URL.
    /// </summary>
    public static Uri RepositoryUri { get; } = new(
        $"https://github.com/{RepositorySlug}");

    // Release artifacts are served from this host.
    private const string ReleaseBucketHost = "release-bucket.example";

    /// <summary>
    /// A version-pinned release key looks like /v26.60.48/Something-26.60.48.zip.
    /// </summary>
    private static readonly Regex VersionedKeyPrefix = new(
        @"^/v\d+\.\d+\.\d+(\.\d+)?/", RegexOptions.Compiled);

    /// <summary>
    /// Accepts only HTTPS URLs on the release host under
    /// /latest/&lt;filename&gt; or /v&lt;version&gt;/&lt;filename&gt;. Anything else is rejected.
    /// </summary>
    public static bool IsTrustedAssetDownload(Uri uri, string assetName)
    {
        ArgumentNullException.ThrowIfNull(uri);
        ArgumentException.ThrowIfNullOrWhiteSpace(assetName);

        // The relative check must come first because Scheme and Host throw on a relative Uri.
        if (!uri.IsAbsoluteUri ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, ReleaseBucketHost, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // AbsolutePath excludes the query and fragment and stays percent-escaped, so the file name
        // is unescaped below.
        var path = uri.AbsolutePath;

        if (!path.StartsWith("/latest/", StringComparison.Ordinal) &&
            !VersionedKeyPrefix.IsMatch(path))
        {
            return false;
        }

        // The file name must match the requested asset name (case-insensitive).
        var trailingFilename = Uri.UnescapeDataString(Path.GetFileName(path));
        // Because the name is unescaped, App%20Setup.zip in the URL matches the asset name "App
        // Setup.zip".
        return string.Equals(trailingFilename, assetName, StringComparison.OrdinalIgnoreCase);
    }
}
