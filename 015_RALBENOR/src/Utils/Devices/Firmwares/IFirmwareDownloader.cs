/*
 * Downloads firmware to a file and returns a string when done. Integer progress is reported
 * through a callback, and the call can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils.Devices.Firmwares;

public interface IFirmwareDownloader
{
    Task<string> DownloadFirmwareToFileAsync(System.Action<int> reportProgress, CancellationToken cancellationToken);
}
