using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.VisualTree;

namespace RALBENOR.Visualiser;

/// <summary>
/// One fixture's head, as a person reads it.
///
/// <para>A read-only value: a place on the visualiser has no typed form, and a text box for it would be
/// a second way to do what dragging it does.</para>
/// </summary>
internal sealed class VisualiserFixtureHeadPeer : ButtonAutomationPeer, IValueProvider
{
    public VisualiserFixtureHeadPeer(VisualiserFixtureHead owner) : base(owner) { }

    private VisualiserFixtureHead Self => (VisualiserFixtureHead)Owner;

    public bool IsReadOnly => true;
    /// <summary>
    /// Null while the head has no view, which tells the reader there is nothing to describe yet.
    /// </summary>
    public string Value => Self.View is { } view ? VisualiserAutomation.Of(view, Self.DrawIndex) : null;
    /// <summary>
    /// Always throws, matching IsReadOnly; a reader should never call it.
    /// </summary>
    public void SetValue(string value) => throw new InvalidOperationException("What the visualiser draws is read-only.");

    protected override Rect GetBoundingRectangleCore()
    {
        var bounds = Self.HeadBounds;
        // A head that is not drawn reports empty bounds, so the reader does not point at a place
        // with nothing there.
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return default;
        if (Self.GetVisualRoot() is not Visual root)
            return default;
        // Bounds are in the head's own space; both corners are moved into the root's space so the
        // rectangle sits where the window shows it.
        var topLeft = Self.TranslatePoint(bounds.TopLeft, root);
        var bottomRight = Self.TranslatePoint(bounds.BottomRight, root);
        // Either corner failing to translate, for example once it is off the tree, gives empty
        // bounds rather than a half-known rectangle.
        return topLeft.HasValue && bottomRight.HasValue ? new Rect(topLeft.Value, bottomRight.Value) : default;
    }
}
