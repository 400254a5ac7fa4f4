/*
 * Draws one store pixel as a filled ellipse with no outline, covering the control's whole bounds.
 * Any change to the store, the index or FrameVersion schedules a redraw, and Render reads the
 * colour again each time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// One pixel of a pixel store drawn as a circle of its colour; a new frame version draws it again.
/// An index outside the store draws nothing.
/// </summary>
public class PixelCircle : Control
{
    /// <summary>
    /// Render never reads this value; changing it only triggers a redraw, which is how new colours
    /// in the same store reach the screen.
    /// </summary>
    public static readonly StyledProperty<long> FrameVersionProperty =
        AvaloniaProperty.Register<PixelCircle, long>(nameof(FrameVersion));

    public static readonly StyledProperty<int> PixelIndexProperty =
        AvaloniaProperty.Register<PixelCircle, int>(nameof(PixelIndex));

    public static readonly StyledProperty<LedPixelStore?> PixelStoreProperty =
        AvaloniaProperty.Register<PixelCircle, LedPixelStore?>(nameof(PixelStore));

    static PixelCircle()
    {
        AffectsRender<PixelCircle>(FrameVersionProperty, PixelIndexProperty, PixelStoreProperty);
    }

    public long FrameVersion
    {
        get => GetValue(FrameVersionProperty);
        set => SetValue(FrameVersionProperty, value);
    }

    public int PixelIndex
    {
        get => GetValue(PixelIndexProperty);
        set => SetValue(PixelIndexProperty, value);
    }

    public LedPixelStore? PixelStore
    {
        get => GetValue(PixelStoreProperty);
        set => SetValue(PixelStoreProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var store = PixelStore;
        // store.Count bounds the index, so a stale index left after the store shrinks draws
        // nothing.
        if (store is null || PixelIndex < 0 || PixelIndex >= store.Count)
            return;
        var pixel = store.Pixels[PixelIndex];
        var bounds = new Rect(Bounds.Size);
        // The radii are half the width and half the height, so non-square bounds give an ellipse;
        // FromRgb makes the fill fully opaque.
        context.DrawEllipse(new SolidColorBrush(Color.FromRgb(pixel.R, pixel.G, pixel.B)), null, bounds.Center, bounds.Width / 2, bounds.Height / 2);
    }
}
