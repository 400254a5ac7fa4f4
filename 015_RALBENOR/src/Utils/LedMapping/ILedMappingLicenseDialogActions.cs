/*
 * Exposes the two outcomes of the LED mapping license dialog: continue and stop.
 */
namespace RALBENOR.Utils.LedMapping;

public interface ILedMappingLicenseDialogActions
{
    void Continue();
    void Stop();
}
