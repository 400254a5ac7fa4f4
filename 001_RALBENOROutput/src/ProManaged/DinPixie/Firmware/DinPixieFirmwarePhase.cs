/*
 * Steps of a firmware update, in order of declaration.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.Firmware;

public enum DinPixieFirmwarePhase
{
  Checking,
  BackingUp,
  EnteringBootloader,
  PreparingBootloader,
  Writing,
  Restarting,
  Verifying,
  CheckingData
}
