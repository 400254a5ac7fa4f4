using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace RALBENOR.Avalonia;

/// <summary>
/// Track that lays out its thumb and buttons itself so that IsInverted can map Maximum to the start
/// of the track.
/// </summary>
public class RalbenorTrack : Track
{
    private bool _isInverted;

    public RalbenorTrack()
    {
        // The track applies thumb drags itself, so that they follow IsInverted.
        IgnoreThumbDrag = true;
        AddHandler(Thumb.DragDeltaEvent, ThumbDragged);
    }

    public bool IsInverted
    {
        get => _isInverted;
        // A plain field, not an Avalonia property, so changing it raises no notification and does
        // not trigger a new arrange.
        set => _isInverted = value;
    }

    protected override Size ArrangeOverride ( Size finalSize )
    {
        var thumb = Thumb;
        var increaseButton = IsInverted ? DecreaseButton : IncreaseButton;
        var decreaseButton = IsInverted ? IncreaseButton : DecreaseButton;

        var trackRange = Maximum - Minimum;
        // Distance of the thumb from the start in value units, measured from Maximum when
        // inverted. Min keeps it within the range when Value lies outside it; a Value below
        // Minimum, or above Maximum when inverted, can still make it negative.
        var offset = IsInverted
            ? Math.Min ( Maximum - Value, trackRange )
            : Math.Min ( Value - Minimum, trackRange );

        var viewportSize = ViewportSize;
        // Range 100 with viewport 10 gives an extent of 110, so the thumb takes 10/110 of the
        // track length.
        var extent = trackRange + viewportSize;

        if ( Orientation == Orientation.Horizontal )
        {
            /**
             * Computes the size to make the thumb.
             * If ViewportSize is NaN the thumb's desired size is used; if Extent is 0 it defaults to 0.
             * Otherwise the size is track length * viewport / (total scrollable viewport (e.g. track range + viewport))
             **/
            double thumbSize = 0;
            if ( double.IsNaN ( viewportSize ) )
                thumbSize = thumb != null ? thumb.DesiredSize.Width : 0;
            else if ( extent > 0 )
                thumbSize = ( finalSize.Width * viewportSize ) / extent;

            // Track length minus thumb
            var trackLength = finalSize.Width - thumbSize;

            // A zero or negative range pins the thumb to the start and avoids dividing by zero.
            // Width 200, thumb 20, range 100 and offset 25 give (180 * 25) / 100 = 45 before the
            // thumb.
            var widthBeforeThumb = trackRange <= 0
                ? 0
                : ( trackLength * offset ) / trackRange;

            // Arrange the three items
            if ( decreaseButton != null )
                decreaseButton.Arrange ( new Rect ( 0, 0, widthBeforeThumb, finalSize.Height ) );
            if ( thumb != null )
                thumb.Arrange ( new Rect ( widthBeforeThumb, 0, thumbSize, finalSize.Height ) );
            if ( increaseButton != null )
                increaseButton.Arrange ( new Rect ( widthBeforeThumb + thumbSize, 0, Math.Max ( 0, trackLength - widthBeforeThumb ), finalSize.Height ) );
        }
        else
        {
            /**
             * Computes the size to make the thumb.
             * If ViewportSize is NaN the thumb's desired size is used; if Extent is 0 it defaults to 0.
             * Otherwise the size is track length * viewport / (total scrollable viewport (e.g. track range + viewport))
             **/
            double thumbSize = 0;
            if ( double.IsNaN ( viewportSize ) )
                thumbSize = thumb != null ? thumb.DesiredSize.Height : 0;
            else if ( extent > 0 )
                thumbSize = ( finalSize.Height * viewportSize ) / extent;

            // Track length minus thumb
            var trackLength = finalSize.Height - thumbSize;

            // Same mapping as the horizontal case; when not inverted, Minimum is at the top.
            var heightBeforeThumb = trackRange <= 0
                ? 0
                : ( trackLength * offset ) / trackRange;

            // Arrange the three items
            if ( decreaseButton != null )
                decreaseButton.Arrange ( new Rect ( 0, 0, finalSize.Width, heightBeforeThumb ) );
            if ( thumb != null )
                thumb.Arrange ( new Rect ( 0, heightBeforeThumb, finalSize.Width, thumbSize ) );
            if ( increaseButton != null )
                increaseButton.Arrange ( new Rect ( 0, heightBeforeThumb + thumbSize, finalSize.Width, Math.Max ( trackLength - heightBeforeThumb, 0 ) ) );
        }
        return finalSize;
    }

    /// <summary>
    /// Turns a drag distance in pixels into a value change over the track length minus the thumb.
    /// With width 200, thumb 20 and range 100, a drag of 18 pixels adds 10.
    /// </summary>
    private void ThumbDragged ( object? sender, global::Avalonia.Input.VectorEventArgs e )
    {
        var trackRange = Maximum - Minimum;
        var offset = Value;

        // This calculation gives us the value difference for moving the thumb
        // the distance the user has dragged
        double valueChange;

        // Uses Thumb without a null check, so it needs a thumb to be present.
        if ( Orientation == Orientation.Horizontal )
            // Dividing this change by the length of the track minus the width of the thumb
            // gives us the value-change 
            valueChange = e.Vector.X / ( Bounds.Size.Width - Thumb.Bounds.Size.Width ) *
                          trackRange;
        else
            // Dividing this change by the length of the track minus the height of the thumb
            // gives us the value-change 
            valueChange =
                e.Vector.Y / ( Bounds.Size.Height - Thumb.Bounds.Size.Height ) *
                trackRange;

        // Give up if the values are out of bounds
        if ( double.IsNaN ( valueChange ) || double.IsInfinity ( valueChange ) )
            return;

        // Inverted tracks run from Maximum at the start, so the sign of the change is flipped.
        offset += IsInverted ? -valueChange : valueChange;
        // Apply Maximum / Minimum boundaries
        offset = Math.Max ( offset, Minimum );
        offset = Math.Min ( offset, Maximum );

        Value = offset;
    }
}
