using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.VisualTree;

namespace RALBENOR.Visualiser;

/// <summary>
/// One 3D block of the visualiser, as a person reads it.
///
/// <para>Read-only throughout. A place on the stage has no typed form: a text box for it would be a
/// second way to move it, besides the one the visualiser is.</para>
/// </summary>
internal sealed class VisualiserBlockHandlePeer : ButtonAutomationPeer, IValueProvider
{
    public VisualiserBlockHandlePeer(VisualiserBlockHandle owner) : base(owner) { }

    private VisualiserBlockHandle Self => (VisualiserBlockHandle)Owner;

    public bool IsReadOnly => true;
    /// <summary>
    /// Null until a view is attached; the description depends on kind and draw index together.
    /// </summary>
    public string Value => Self.View is { } view ? VisualiserAutomation.Of(view, Self.Kind, Self.DrawIndex) : null;
    public void SetValue(string value) => throw new InvalidOperationException("What the visualiser draws is read-only.");

    protected override Rect GetBoundingRectangleCore()
    {
        var bounds = Self.BlockBounds;
        // A zero or negative size means the block is not drawn now, so no rectangle is reported.
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return default;
        if (Self.GetVisualRoot() is not Visual root)
            return default;
        // Moves from the handle's own space into the root's so a screen reader can highlight the
        // block on screen.
        var topLeft = Self.TranslatePoint(bounds.TopLeft, root);
        var bottomRight = Self.TranslatePoint(bounds.BottomRight, root);
        // Empty when either corner cannot be placed, so only whole rectangles are ever reported.
        return topLeft.HasValue && bottomRight.HasValue ? new Rect(topLeft.Value, bottomRight.Value) : default;
    }
}
