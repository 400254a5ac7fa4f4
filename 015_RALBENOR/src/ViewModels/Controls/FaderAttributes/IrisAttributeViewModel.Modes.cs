/*
 * Copies a fader state with its ShadowValue set to the current plain iris position.
 */
using RALBENOR.Data.Models;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed partial class IrisAttributeViewModel
{
    private FaderState RemoveModeState(FaderState state) => state with
    {
        ShadowValue = irisPercent
    };
}
