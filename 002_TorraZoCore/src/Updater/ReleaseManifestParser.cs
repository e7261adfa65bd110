using System.Text.RegularExpressions;

namespace TorraZo.Core.Updater;

/// <summary>
/// Parsed SHA-256 checksum entry from a release body's embedded manifest section.
/// </summary>
public sealed record ReleaseManifest(string AssetFilename, string Sha256Hex);

/// <summary>
/// Extracts asset checksums from GitHub release bodies that include a machine-readable manifest section.
/// </summary>
public static class ReleaseManifestParser
{
    /// <summary>
    /// Scans a release body for a manifest line matching the expected asset filename and extracts the hash.
    /// </summary>
    /// <param name="releaseBody">Raw release body string from GitHub.</param>
    /// <param name="assetFilename">Filename of the asset to match against manifest entries.</param>
    /// <returns>A <see cref="ReleaseManifest"/> if the asset is found in the body, otherwise <see langword="null"/>.</returns>
    public static ReleaseManifest? Parse(string releaseBody, string assetFilename)
    {
        ArgumentNullException.ThrowIfNull(releaseBody);
        ArgumentException.ThrowIfNullOrWhiteSpace(assetFilename);

        // A null body throws, but an empty or whitespace body just yields null.
        if (string.IsNullOrWhiteSpace(releaseBody))
        {
            return null;
        }

        // Escaping makes dots and other metacharacters in the file name match literally.
        var escapedName = Regex.Escape(assetFilename);
        // The name must start the line or follow whitespace, so "old-App.zip" won't match
        // "App.zip". The name match is case-sensitive. \b rejects hex runs longer than 64. Example
        // line: "App.zip: <64 hex>".
        var filenameAndHashPattern = new Regex(
            $@"(?:^|\s){escapedName}\s*:\s*([0-9a-fA-F]{{64}})\b");

        // Lines are split on \n and the trailing \r is stripped so CRLF bodies work, and the first
        // matching line wins.
        var lines = releaseBody.Split('\n');
        foreach (var line in lines)
        {
            var trimmedLine = line.TrimEnd('\r');
            var matched = filenameAndHashPattern.Match(trimmedLine);

            if (matched.Success)
            {
                // The hash is lowercased, so upper- and lowercase entries normalise the same.
                return new ReleaseManifest(
                    AssetFilename: assetFilename,
                    Sha256Hex: matched.Groups[1].Value.ToLowerInvariant());
            }
        }

        return null;
    }
}
