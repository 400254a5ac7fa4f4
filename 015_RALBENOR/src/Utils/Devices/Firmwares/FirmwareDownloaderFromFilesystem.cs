namespace RALBENOR.Utils.Devices.Firmwares;

/// <summary>
/// A no-op downloader for firmware that is already present on the local filesystem.
/// The resolved path is returned immediately without any copying or progress reporting.
/// </summary>
public sealed class FirmwareDownloaderFromFilesystem : FirmwareDownloader
{
  public FirmwareDownloaderFromFilesystem(
    IFilesystemProvider filesystemProvider,
    IFirmwareDescription firmwareDescription)
    : base(filesystemProvider, firmwareDescription) { }

  public override Task<string> DownloadFirmwareToFileAsync(
    Action<int> reportProgress,
    CancellationToken cancellationToken)
  {
    // Cancellation is still observed even though no work is done, so callers see a consistent
    // contract.
    cancellationToken.ThrowIfCancellationRequested();

    // The stored path is returned unchanged, without checking that the file exists.
    return Task.FromResult(FirmwareDescription.AddressToFirmwareFile);
  }
}
