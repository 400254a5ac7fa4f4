namespace RALBENOR.Utils.Devices.Firmwares;

/// <summary>
/// Describes a firmware release.
/// </summary>
public interface IFirmwareDescription
{
  /// <summary>Human-readable release name (e.g. "Firmware 3.0").</summary>
  string Name { get; }

  /// <summary>
  /// Where the firmware binary lives – either an embedded resource name
  /// or a filesystem path depending on the implementing type.
  /// </summary>
  string AddressToFirmwareFile { get; }

  /// <summary>
  /// Major firmware version. Combines with <see cref="MinorVersion"/>.
  /// </summary>
  int MajorVersion => 0;

  /// <summary>Minor firmware version. See <see cref="MajorVersion"/>.</summary>
  int MinorVersion => 0;
}
