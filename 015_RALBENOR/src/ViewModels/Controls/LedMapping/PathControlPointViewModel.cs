/*
 * Holds one control point of a path: a fixed index plus X and Y coordinates that raise change
 * notifications when set.
 */
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.LedMapping;

public sealed partial class PathControlPointViewModel : ReactiveUI.ReactiveObject
{
    public int Index { get; }

    [Reactive]
    private double _x;

    [Reactive]
    private double _y;

    public PathControlPointViewModel(int index, double x, double y)
    {
        Index = index;
        _x = x;
        _y = y;
    }
}
