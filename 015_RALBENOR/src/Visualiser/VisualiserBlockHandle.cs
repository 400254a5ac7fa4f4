/*
 * Stands in for one drawn 3D block as a button, answering bounds, click point, hit tests and
 * clicks by asking its VisualiserView with the block's kind and draw index. With no view set,
 * bounds are empty, hit tests miss and clicks do nothing.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Rendering;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Rendering.Stage.Visualiser;
using System.Linq;

namespace RALBENOR.Visualiser;

/// <summary>
/// A 3D block as the visualiser draws it, and the one thing the reader may do to it from there.
/// </summary>
public sealed class VisualiserBlockHandle : Button, IKeyedClick, ICustomHitTest, IRendererDrawn
{
    private VisualiserView _view;
    private StageHitKind _kind = StageHitKind.None;
    private int _drawIndex;

    public VisualiserBlockHandle()
    {
        Focusable = false;
        // A plain button click counts as a primary click with no modifier keys held.
        Click += (_, _) => ClickFromUser(KeyModifiers.None);
    }

    internal VisualiserView View { get => _view; set => _view = value; }
    internal StageHitKind Kind { get => _kind; set => _kind = value; }
    internal int DrawIndex { get => _drawIndex; set => _drawIndex = value; }

    public Rect BlockBounds => _view?.BlockBounds(_kind, _drawIndex) ?? default;

    /// <summary>
    /// Without a view this falls back to the control's own centre, so a 40 by 20 control gives (20,
    /// 10).
    /// </summary>
    public Point ClickPoint => _view?.BlockCentre(_kind, _drawIndex)
        ?? new Point(Bounds.Width / 2, Bounds.Height / 2);

    public void ClickFromUser(KeyModifiers modifiers) => _view?.PrimaryClick(_kind, _drawIndex, modifiers);

    /// <summary>
    /// Returning false lets pointer input pass through wherever the view does not draw this block.
    /// </summary>
    public bool HitTest(Point point) => _view?.HitsBlock(point, _kind, _drawIndex) ?? false;

    protected override AutomationPeer OnCreateAutomationPeer() => new VisualiserBlockHandlePeer(this);
}
