namespace RALBENOR.Utils.Devices.Firmwares;

/// <summary>
/// Shared base for all firmware downloaders.
/// Holds the filesystem abstraction and the description so that concrete subclasses
/// focus solely on how bytes are acquired.
/// </summary>
public abstract class FirmwareDownloader : IFirmwareDownloader
{
  protected IFilesystemProvider FilesystemProvider { get; }
  protected IFirmwareDescription FirmwareDescription { get; }

  public FirmwareDownloader(
    IFilesystemProvider filesystemProvider,
    IFirmwareDescription firmwareDescription)
  {
    // Both dependencies are required by every subclass, so nulls are rejected once here.
    FilesystemProvider = filesystemProvider ?? throw new ArgumentNullException(nameof(filesystemProvider));
    FirmwareDescription = firmwareDescription ?? throw new ArgumentNullException(nameof(firmwareDescription));
  }

  /// <summary>
  /// Returns a filesystem path; progress is reported as an int and cancellation is honoured by
  /// implementations.
  /// </summary>
  public abstract Task<string> DownloadFirmwareToFileAsync(
    Action<int> reportProgress,
    CancellationToken cancellationToken);
}
