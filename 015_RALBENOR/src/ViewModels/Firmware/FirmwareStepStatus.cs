/*
 * Step status values; Pending is 0 and the default value.
 */
namespace RALBENOR.ViewModels.Firmware;

public enum FirmwareStepStatus
{
    Pending,
    Current,
    Done,
    Failed
}
