/*
 * Fetches the newest release from the GitHub REST API and turns it into the core GitHubRelease
 * model. The constructor makes sure the HttpClient carries a User-Agent. GetLatestAsync then sends
 * one GET to GitHubReleaseCatalog.LatestReleaseApiUri, reads the JSON into the nested response
 * records, and maps each asset to a GitHubReleaseAsset. The wire names are kept only in the
 * JsonPropertyName attributes.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using TorraZo.Core.Updater;

namespace TorraZo.App.Updater;

/// <summary>
/// Fetches the latest GitHub release metadata over an injected <see cref="HttpClient"/>. The
/// HttpClient owns the TLS / timeout / proxy configuration, so this file only issues the
/// request and decodes the JSON.
/// </summary>
internal sealed class GitHubReleaseClient : IGitHubReleaseClient
{
    private readonly HttpClient _httpClient;

    public GitHubReleaseClient(HttpClient httpClient)
    {
        _httpClient = httpClient;

        // GitHub's API rejects requests that have no User-Agent. The check keeps any agent a
        // shared client already has and avoids adding a second one.
        if (!_httpClient.DefaultRequestHeaders.UserAgent.Any())
        {
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TorraZo.App/1.0");
        }
    }

    public async Task<GitHubRelease> GetLatestAsync(CancellationToken cancellationToken)
    {
        // GetFromJsonAsync throws HttpRequestException on a non-success status, so only a 2xx body
        // reaches the null check.
        var response = await _httpClient.GetFromJsonAsync<GitHubReleaseResponse>(
            GitHubReleaseCatalog.LatestReleaseApiUri,
            cancellationToken).ConfigureAwait(false);

        // A body that is the JSON literal null comes back as null instead of throwing.
        if (response is null)
        {
            throw new InvalidOperationException("GitHub returned an empty latest-release response.");
        }

        return new GitHubRelease(
            response.TagName,
            response.Body,
            response.Assets.Select(asset => new GitHubReleaseAsset(asset.Name, asset.BrowserDownloadUrl)).ToArray(),
            response.Halt);
    }

    /// <summary>
    /// When the JSON has no "halt" field, Halt takes its default of false.
    /// </summary>
    private sealed record GitHubReleaseResponse(
        [property: JsonPropertyName("tag_name")] string TagName,
        [property: JsonPropertyName("body")] string? Body,
        [property: JsonPropertyName("assets")] IReadOnlyList<GitHubReleaseAssetResponse> Assets,
        [property: JsonPropertyName("halt")] bool Halt = false);

    private sealed record GitHubReleaseAssetResponse(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("browser_download_url")] Uri BrowserDownloadUrl);
}
