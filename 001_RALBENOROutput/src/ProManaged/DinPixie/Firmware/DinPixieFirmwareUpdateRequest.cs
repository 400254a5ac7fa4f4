
/*
 * Describes one firmware update: the USB serial and the image are required, the backup source
 * defaults to null, and both flags default to false.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

public sealed record DinPixieFirmwareUpdateRequest(
  string UsbSerial,
  DinPixieFirmwareImage Image,
  IDinPixieV1BackupSource? V1Source = null,
  bool AllowWithoutBackup = false,
  bool PadFirst = false);
