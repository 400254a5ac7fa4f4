/*
 * Draws a translucent teal rectangle over the control's whole bounds, more opaque while
 * IsHighlighted is set, and carries a dock zone position for callers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using RALBENOR.Data.Models.Store.DockLayout;

namespace RALBENOR.Avalonia.Views.Controls;

public class DockZoneIndicator : Control
{
    /// <summary>
    /// Plain property, so changing it neither re-renders nor can be bound or styled.
    /// </summary>
    public DockZonePosition Zone { get; set; }

    public static readonly StyledProperty<bool> IsHighlightedProperty =
        AvaloniaProperty.Register<DockZoneIndicator, bool>(nameof(IsHighlighted));

    public bool IsHighlighted
    {
        get => GetValue(IsHighlightedProperty);
        set => SetValue(IsHighlightedProperty, value);
    }

    /// <summary>
    /// Alpha 30 of 255 normally, 80 when highlighted; same colour.
    /// </summary>
    private static readonly IBrush NormalBrush = new SolidColorBrush(Color.FromArgb(30, 0, 180, 180));
    private static readonly IBrush HighlightBrush = new SolidColorBrush(Color.FromArgb(80, 0, 180, 180));

    static DockZoneIndicator()
    {
        // Without this, toggling IsHighlighted would leave the old fill on screen until something
        // else redraws.
        AffectsRender<DockZoneIndicator>(IsHighlightedProperty);
    }

    public override void Render(DrawingContext context)
    {
        var brush = IsHighlighted ? HighlightBrush : NormalBrush;
        context.FillRectangle(brush, new Rect(Bounds.Size));
    }
}
