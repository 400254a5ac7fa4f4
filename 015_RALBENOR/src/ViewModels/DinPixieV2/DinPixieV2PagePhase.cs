/*
 * Page phase values; the default, value 0, is Reading.
 */
namespace RALBENOR.ViewModels.DinPixieV2;

public enum DinPixieV2PagePhase
{
    Reading,
    Ready,
    Unsupported,
    Failed
}
