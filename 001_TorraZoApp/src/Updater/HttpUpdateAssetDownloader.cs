/*
 * Streams one release asset to a local file. The request is sent with ResponseHeadersRead, so the
 * body is never buffered whole in memory. The status is checked, and Content-Length is taken as
 * the optional total. StreamProgressCopier then copies the network stream into a newly created
 * file and reports progress.
 */
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;

namespace TorraZo.App.Updater;

/// <summary>
/// Downloads a release asset over an injected <see cref="HttpClient"/> into a scratch file, reporting
/// progress as bytes arrive. Deliberately thin — request, headers, destination open, then the copy —
/// with the copy/read/progress loop isolated in <see cref="StreamProgressCopier"/>. This file is
/// excluded from coverage.
/// </summary>
[ExcludeFromCodeCoverage]
internal sealed class HttpUpdateAssetDownloader : IUpdateAssetDownloader
{
    private readonly HttpClient _httpClient;

    public HttpUpdateAssetDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;

        if (!_httpClient.DefaultRequestHeaders.UserAgent.Any())
        {
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("TorraZo.App/1.0");
        }
    }

    public async Task DownloadAsync(
        Uri downloadUri,
        string destinationPath,
        IProgress<DownloadProgress> progress,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(
            downloadUri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        // The check runs before File.Create, so an error status throws without creating or
        // truncating the destination.
        response.EnsureSuccessStatusCode();

        // This is null when the server sends no Content-Length, and every progress report then has
        // a null TotalBytes.
        var totalBytes = response.Content.Headers.ContentLength;

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // File.Create overwrites any existing file at the path. The await using declarations
        // dispose in reverse order: destination, then source, then response.
        await using var destination = File.Create(destinationPath);
        await StreamProgressCopier.CopyAsync(source, destination, totalBytes, progress, cancellationToken).ConfigureAwait(false);
    }
}
