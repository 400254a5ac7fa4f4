using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Models;

namespace RALBENOR.Data.Services;

/// <summary>
/// Source of RALBENOR device firmware: which versions exist and how to fetch them.
/// </summary>
public interface IFirmwareFeed
{
    /// <summary>Latest published firmware for a product.</summary>
    Task<FirmwareFeedSnapshot> ReadAsync(string product, CancellationToken cancellationToken);

    /// <summary>
    /// Fetches one binary of a release.
    /// </summary>
    Task<byte[]> DownloadAsync(string product, FirmwareFeedFile file, CancellationToken cancellationToken);
}
