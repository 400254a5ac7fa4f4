using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Rendering;
using RALBENOR.Avalonia.Automation;

namespace RALBENOR.Visualiser;

/// <summary>
/// One fixture's head, as the visualiser draws it, and the one thing the reader can do to it.
/// </summary>
public sealed class VisualiserFixtureHead : Button, IKeyedClick, ICustomHitTest, IRendererDrawn
{
    private VisualiserView _view;
    private int _drawIndex;

    public VisualiserFixtureHead()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
        // Not focusable so that keyboard focus stays with the view; a reader still gets at the
        // head through its automation peer.
        Focusable = false;
        // A plain click carries no modifiers; modified clicks come through ClickFromUser from the
        // keyed-click path.
        Click += (_, _) => ClickFromUser(KeyModifiers.None);
    }

    internal VisualiserView View { get => _view; set => _view = value; }
    internal int DrawIndex { get => _drawIndex; set => _drawIndex = value; }

    /// <summary>Where this fixture's head is drawn.</summary>
    public Rect HeadBounds => _view?.HeadBounds(_drawIndex) ?? default;

    /// <summary>
    /// With no view, falls back to the middle of the control so a keyed click still has a point to
    /// land on.
    /// </summary>
    public Point ClickPoint => _view?.HeadCentre(_drawIndex) ?? new Point(Bounds.Width / 2, Bounds.Height / 2);

    public void ClickFromUser(KeyModifiers modifiers) => _view?.PrimaryClickFixture(_drawIndex, modifiers);

    /// <summary>
    /// Only the drawn head takes the pointer, not the whole control rectangle, so heads behind it
    /// stay clickable.
    /// </summary>
    public bool HitTest(Point point) => _view?.HitsFixture(point, _drawIndex) ?? false;

    protected override AutomationPeer OnCreateAutomationPeer() => new VisualiserFixtureHeadPeer(this);
}
