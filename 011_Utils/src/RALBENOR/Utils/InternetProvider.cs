using System.Net;
using System.Net.Http.Headers;
using RALBENOR.Utils.Interfaces;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Utils;

/// <summary>Provides methods for interacting with the internet.</summary>
public sealed class InternetProvider : IInternetProvider
{
    /// <summary>
    /// One HttpClient is shared by every instance and created on first use, so sockets are reused
    /// across requests rather than opened per call.
    /// </summary>
    private static readonly Lazy<HttpClient> _httpClient = new(() => new());

    /// <summary>Combines multiple uri parts into a single uri.</summary>
    /// <param name="parts">The parts of the uri to combine.</param>
    /// <returns>A combined uri.</returns>
    public string CombineUri(params string[] parts)
    {
        // Aggregate throws on an empty array; a single part is returned untouched. Example: "a/",
        // "/b" gives "a/b", with exactly one slash at each join.
        return parts.Aggregate(
            (part1, part2) => $"{part1.TrimEnd('/').Trim()}/{part2.TrimStart('/').Trim()}");
    }

    /// <summary>Downloads a file from a given URL.</summary>
    /// <param name="url">The endpoint from which to download the file.</param>
    /// <param name="downloadPath">The path (and filename) to save the file to.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>Nothing.</returns>
    public Task DownloadFileAsync(string url, string downloadPath, CancellationToken cancellationToken)
        => DownloadFileAsync(url, downloadPath, null, cancellationToken);

    /// <summary>Downloads a file from a given URL, optionally reporting progress as it downloads.</summary>
    /// <param name="url">The endpoint from which to download the file.</param>
    /// <param name="downloadPath">The path (and filename) to save the file to.</param>
    /// <param name="reportProgress">The method to submit progress to (1-100).</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task DownloadFileAsync(string url, string downloadPath, Action<int>? reportProgress, CancellationToken cancellationToken)
    {
        Guard.IsNotNullOrEmpty(url, nameof(url));

        using FileStream outputFileStream = new(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None);
        // Progress<double> posts each report to the synchronization context captured here, so the
        // callback may run after the download has already returned. The cast truncates, so 99.7
        // reports as 99.
        var progress = reportProgress is null ? null : new Progress<double>(progress => reportProgress((int)progress));

        await DownloadFileInternalAsync(url, progress, outputFileStream, cancellationToken).ConfigureAwait(false);
    }

    private static async Task DownloadFileInternalAsync(string url, IProgress<double>? progress, FileStream outputFileStream, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks
        // instead of being buffered whole in memory.
        using var response = await _httpClient.Value.GetAsync(
            url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new Exception($"The request returned with HTTP status code {response.StatusCode}");
        }

        // A missing Content-Length becomes 0, which the loop treats as unknown length: it reads
        // until end of stream and never reports progress.
        long totalBytes = response.Content.Headers.ContentLength ?? 0L;

        using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

        var totalBytesRead = 0L;
        byte[] buffer = new byte[65535];
        // With a known length the loop stops once that many bytes are read, even if the server
        // sends more; a stream that ends early stops it through the zero-byte read.
        while (totalBytes <= 0 || totalBytes > totalBytesRead)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int bytesRead = await contentStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (bytesRead == 0)
            {
                break;
            }

            await outputFileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
            totalBytesRead += bytesRead;
            if (totalBytes > 0)
            {
                // Example: 32768 of 131072 bytes read gives 25.0.
                var progressPercentage = (totalBytesRead * 100d) / totalBytes;
                progress?.Report(progressPercentage);
            }
        }
    }

    /// <summary>Performs a POST request to the given url, returning the response as a string asynchronously.</summary>
    /// <param name="url">The endpoint to post request to.</param>
    /// <param name="token">The authorization token.</param>
    /// <param name="data">The data to post.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The response as a string.</returns>
    /// <exception cref="Exception">Exception Error when request is made.</exception>
    public async Task<string> PostStringAsync(string url, string token, string data, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage
        {
            RequestUri = new Uri(url),
            Method = HttpMethod.Post
        };

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // StringContent defaults to UTF-8 text/plain, so the body carries no JSON content type.
        request.Content = new StringContent(data);

        var response = await _httpClient.Value.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var responseString = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // Only 200 counts as success; other 2xx codes such as 201 or 204 throw with the response
        // body as the message.
        if (response.StatusCode is HttpStatusCode.OK)
        {
            return responseString;
        }

        throw new Exception(responseString);
    }
}
