/*
 * Reactive view-model state for a selection rectangle; the source generator turns each [Reactive]
 * field into a notifying property.
 */
namespace RALBENOR.Avalonia.ViewModels.Controls.LedMapping;

using RALBENOR.Avalonia.Models;

using global::Avalonia;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

using System;
public sealed partial class SelectionRectangleState : ReactiveObject
{
    
    [Reactive]
    private Rect? _boundsRelative;

    [Reactive]
    private double _rotationAngle;

    [Reactive]
    private SelectionRectangleKind _kind = SelectionRectangleKind.Selection;
  
    /// <summary>
    /// A separate signal from property notifications, letting consumers redraw without any value
    /// changing.
    /// </summary>
    public event Action? UpdateRequested;

    public void RequestUpdate() => UpdateRequested?.Invoke();
    
    public void Clear()
    {
        BoundsRelative = null;
        RotationAngle = 0;
        Kind = SelectionRectangleKind.Selection;
    }
}
