/*
 * Carries a firmware update's current phase, how many pages have been written so far, and an
 * optional starting version.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

public sealed record DinPixieFirmwareProgress(
  DinPixieFirmwarePhase Phase,
  int PagesWritten,
  DinPixieFirmwareVersion? From = null);
