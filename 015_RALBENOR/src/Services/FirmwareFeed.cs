using System.Net.Http.Json;
using System.Security.Cryptography;

using RALBENOR.Data.Services;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;

namespace RALBENOR.Services;

/// <summary>
/// The reader of the online firmware feed: it fetches <c>stable-manifest.json</c>
/// and <c>versions.json</c>, and downloads a firmware file only when its SHA-256 matches the manifest.
/// The URL layout and the error policy are this class's alone; the result is the portable
/// <see cref="FirmwareFeedSnapshot"/>. An update check that can't reach the feed gets a null snapshot — no
/// update, never treated as a failure.
/// </summary>
public sealed class FirmwareFeed : IFirmwareFeed
{
    /// <summary>Every product's folder lives under this one.</summary>
    // RALBENOR_FIRMWARE_FEED_URL points the feed at a local stand-in.
    public static string BaseUrl => Environment.GetEnvironmentVariable("RALBENOR_FIRMWARE_FEED_URL") ?? "https://cdn.firmware-feed.example/firmware/";

    /// <summary>
    /// The name of the HTTP client this feed asks the factory for.
    /// </summary>
    public const string HttpClientName = "FirmwareFeed";

    private readonly IHttpClientFactory httpClientFactory;
    private readonly IRalbenorLogger logger;

    public FirmwareFeed(IHttpClientFactory httpClientFactory, IRalbenorLogger logger)
    {
        this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<FirmwareFeedSnapshot?> ReadAsync(string product, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(product);

        try
        {
            using HttpClient http = this.httpClientFactory.CreateClient(HttpClientName);

            Task<FirmwareFeedManifest?> manifest = GetJsonAsync<FirmwareFeedManifest>(http, Url(product, "stable-manifest.json"), cancellationToken);
            Task<FirmwareFeedVersions?> versions = GetJsonAsync<FirmwareFeedVersions>(http, Url(product, "versions.json"), cancellationToken);
            // Both documents are fetched at once over one client; one failing request fails the
            // whole read through the catch below.
            await Task.WhenAll(manifest, versions).ConfigureAwait(false);

            // A missing manifest stays null in the snapshot, while a missing versions.json becomes
            // an empty list.
            return new FirmwareFeedSnapshot(
                manifest.Result,
                versions.Result?.Versions ?? System.Array.Empty<FirmwareFeedVersion>());
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            // TaskCanceledException covers a timeout too; only a caller's cancel propagates.
            if (cancellationToken.IsCancellationRequested)
            {
                // A caller's cancel is rethrown rather than turned into a quiet "no update".
                throw;
            }

            this.logger.LogInfo($"Firmware feed {product}: not read ({ex.GetType().Name}: {ex.Message})");
            // Null here means "no update" to the caller, never an error; the reason is only
            // logged.
            return null;
        }
    }

    public async Task<byte[]?> DownloadAsync(string product, FirmwareFeedFile file, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(product);
        ArgumentNullException.ThrowIfNull(file);

        // A manifest entry without a file name has nothing to fetch, so it yields null without a
        // request.
        if (string.IsNullOrEmpty(file.File))
        {
            return null;
        }

        try
        {
            using HttpClient http = this.httpClientFactory.CreateClient(HttpClientName);
            byte[] blob = await http.GetByteArrayAsync(Url(product, file.File), cancellationToken).ConfigureAwait(false);

            // SHA-256 of the exact bytes downloaded; upper-case hex, compared to the manifest
            // without regard to case.
            string sha256 = Convert.ToHexString(SHA256.HashData(blob));
            // Both size and hash must match; a blob failing either is dropped and only logged,
            // never returned.
            if (blob.Length != file.SizeBytes || !string.Equals(sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                this.logger.LogInfo(
                    $"Firmware feed {product}: {file.File} does not match its manifest " +
                    $"({blob.Length} B, {sha256}; expected {file.SizeBytes} B, {file.Sha256})");
                return null;
            }

            return blob;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A timeout also surfaces as TaskCanceledException; only when the caller's token is
            // cancelled is it rethrown.
            if (cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            this.logger.LogInfo($"Firmware feed {product}: {file.File} not downloaded ({ex.GetType().Name}: {ex.Message})");
            return null;
        }
    }

    /// <summary>
    /// Null when the document doesn't exist (a missing versions.json reads as an empty list) — every
    /// other failure is the caller's catch-all.
    /// </summary>
    private static async Task<T?> GetJsonAsync<T>(HttpClient http, Uri url, CancellationToken cancellationToken)
        where T : class
    {
        using HttpResponseMessage response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
        // A 404 means the document doesn't exist and yields null; any other non-success status
        // throws below.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();

        string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Deserializing a JSON literal null also yields null here, same as a 404.
        return System.Text.Json.JsonSerializer.Deserialize<T>(json);
    }

    /// <summary>
    /// Every product's files live in a flat folder named for the product; a file name that
    /// resolves outside that folder is refused.
    /// </summary>
    private static Uri Url(string product, string file)
    {
        // The product is escaped so a slash or dot in it can't change the folder path.
        Uri folder = new(BaseUrl + Uri.EscapeDataString(product) + "/");
        Uri url = new(folder, file);
        // A file such as "../x.bin" or an absolute URL resolves outside the folder and is refused
        // here.
        if (!folder.IsBaseOf(url))
        {
            // Thrown as HttpRequestException so the callers' existing catch turns it into a logged
            // null.
            throw new HttpRequestException($"'{file}' is outside {folder}");
        }

        return url;
    }
}
