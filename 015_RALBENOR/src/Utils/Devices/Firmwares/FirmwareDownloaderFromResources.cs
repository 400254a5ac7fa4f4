using System.Reflection;

namespace RALBENOR.Utils.Devices.Firmwares;

/// <summary>
/// Reads a firmware binary embedded as an assembly resource, buffers it into memory, and
/// writes it to a temporary file so that it can be uploaded via the upgrader.
/// </summary>
public sealed class FirmwareDownloaderFromResources : FirmwareDownloader
{
  public FirmwareDownloaderFromResources(
    IFilesystemProvider filesystemProvider,
    IFirmwareDescription firmwareDescription)
    : base(filesystemProvider, firmwareDescription) { }

  public override async Task<string> DownloadFirmwareToFileAsync(
    Action<int> reportProgress,
    CancellationToken cancellationToken)
  {
    // Uses the executing assembly, which is the one defining this class; the resource must be
    // embedded there.
    var assembly = Assembly.GetExecutingAssembly();
    string resourceName = FirmwareDescription.AddressToFirmwareFile;
    using Stream resourceStream = assembly.GetManifestResourceStream(resourceName) ??
                            throw new InvalidOperationException(
                              $"Embedded resource '{resourceName}' not found in assembly '{assembly.GetName().Name}'. " +
                              "Check that the resource name matches the EmbeddedResource entry in the .csproj file.");

    using var reader = new BinaryReader(resourceStream);
    using var pipe = new MemoryStream();
    // Copies in chunks of 65535 bytes; the reader above is not used for reading and only disposes
    // the same stream.
    await resourceStream.CopyToAsync(pipe, 65535, cancellationToken).ConfigureAwait(false);

    // The filesystem provider owns the temp file; the returned path is what downstream code
    // uploads.
    return await FilesystemProvider
      .CreateTempFileAsync(pipe.ToArray(), cancellationToken)
      .ConfigureAwait(false);
  }
}
