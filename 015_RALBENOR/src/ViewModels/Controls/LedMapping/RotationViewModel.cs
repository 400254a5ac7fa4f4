/*
 * Exposes a rotation angle in degrees with change notification, plus fixed bounds and a step size.
 */
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.LedMapping;

public sealed partial class RotationViewModel : ReactiveUI.ReactiveObject, IRotationViewModel
{
    /// <summary>
    /// Nothing in this class clamps Degrees to DegreesMin through DegreesMax (-360 to 360).
    /// </summary>
    [Reactive]
    private int _degrees;

    private readonly int _degreesMin = -360;
    public int DegreesMin => _degreesMin;
    
    private readonly int _degreesMax = 360;
    public int DegreesMax => _degreesMax;
    
    private readonly int _step = 1;
    public int Step => _step;
}
