/*
 * Reasons a firmware update can stop, with None as the value when nothing failed.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

public enum DinPixieFirmwareFailure
{
  None,
  NotConnected,
  Downgrade,
  Busy,
  BackupFailed,
  EnterBootRefused,
  EnterBootTimedOut,
  BootloaderSilent,
  PageRefused,
  PageMalformed,
  LinkLost,
  Hung,
  StayedInBootloader,
  WrongVersion,
  DidNotReturn,
  NotADinPixie2
}
