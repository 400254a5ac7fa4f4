/*
 * Network calls the program needs: joining URI parts, downloading a URL to a file with optional
 * integer progress callbacks, and posting a string with a token for a string result.
 */
namespace RALBENOR.Utils.Interfaces;

/// <summary>HTTP downloads and posts of the program.</summary>
public interface IInternetProvider
{
    string CombineUri(params string[] parts);

    Task DownloadFileAsync(string url, string downloadPath, CancellationToken cancellationToken);

    Task DownloadFileAsync(string url, string downloadPath, Action<int>? reportProgress, CancellationToken cancellationToken);

    Task<string> PostStringAsync(string url, string token, string data, CancellationToken cancellationToken);
}
