/*
 * Pan/tilt contract built from three range faders for pan, tilt and speed, a settable
 * fine-movement flag, and commands to reset pan, tilt or home.
 */
using System.Windows.Input;
using RALBENOR.Models;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public interface IFaderPanTiltAttributeViewModel : IFaderAttributeBase
{
    IFaderRangeAttributeViewModel PanViewModel { get; }
    IFaderRangeAttributeViewModel TiltViewModel { get; }
    IFaderRangeAttributeViewModel SpeedViewModel { get; }
    bool IsFineMovement { get; set; }

    ICommand ResetPanCommand { get; }
    ICommand ResetTiltCommand { get; }
    ICommand ResetHomeCommand { get; }
}
