namespace RALBENOR.Utils.Devices.Firmwares;

/// <summary>
/// A firmware image already available on the local filesystem at a known path.
/// The path is resolved and returned as-is; no copy is made.
/// </summary>
public record FileFirmwareDescription(
  string Name,
  string AddressToFirmwareFile
) : IFirmwareDescription;
