/*
 * Stages reported through UpdateFirmwareAsync's optional phase callback.
 */
namespace RALBENOR.Output.ProManaged;

public enum ProFirmwareUpdatePhase
{
  Preparing,
  EnteringUpdateMode,
  Writing,
}
