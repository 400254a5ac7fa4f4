namespace RALBENOR.Utils.Devices.Firmwares;

/// <summary>
/// An embedded firmware binary resource, referenced by its fully-qualified resource name.
/// The downloader reads the resource stream into a temporary file so that all downstream
/// code can treat the result as an ordinary filesystem path.
/// </summary>
public record ResourceFirmwareDescription(
  string Name,
  string AddressToFirmwareFile,
  int MajorVersion = 0,
  int MinorVersion = 0
) : IFirmwareDescription;
