/*
 * Reports an update's outcome: status and failure must be given, while the rest default to no
 * recovery, zero pages, an Allowed verdict and null details.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

public sealed record DinPixieFirmwareUpdateResult(
  DinPixieFirmwareUpdateStatus Status,
  DinPixieFirmwareFailure Failure,
  DinPixieFirmwareRecovery Recovery = DinPixieFirmwareRecovery.None,
  int PagesWritten = 0,
  DinPixieFirmwareVerdict Verdict = DinPixieFirmwareVerdict.Allowed,
  DinPixieBackupResult? Backup = null,
  DinPixieDataCheck? DataCheck = null,
  DinPixieFirmwareVersion? CameBackAs = null,
  string? Detail = null);
