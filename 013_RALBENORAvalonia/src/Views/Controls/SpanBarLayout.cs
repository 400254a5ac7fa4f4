using Avalonia;
using System.Collections.Generic;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// The laydown of one span bar's contents: the kind dot, the name, and the boundary-label
/// badge. Pure layout math — <see cref="SpanBar"/> measures the badge text and paints at the
/// rects computed here. Rects are in bar-local coordinates.
/// </summary>
internal readonly record struct SpanBarLayout(Rect Dot, Rect? Badge, Rect? Name)
{
    const double MinContentWidth = 30;
    const double DotSize = 12;
    const double DotLeftPad = 8;
    const double GapAfterDot = 8;
    const double BadgePadX = 6;
    const double BadgeRightPad = 4;
    const double BadgeVerticalPad = 10;
    const double NameBadgeGap = 4;
    const double MinNameWidth = 10;
    const double MinTextScale = 0.35;

    /// <summary>
    /// Lays out one segment rect. The badge sits at the bar's right edge when it fits right
    /// of the dot; the name takes the span between the dot and the badge, or up to the bar's
    /// right edge when there is no badge, and is dropped when that span is too narrow.
    /// <c>null</c>: no contents (<paramref name="bar"/> width at most 30 px times the scale).
    /// The dot and the badge are centred vertically.
    /// </summary>
    /// <param name="scale">
    /// The painting scale. Below <see cref="MinTextScale"/> the dot alone is the contents; at
    /// or above it every pixel-valued size grows by the scale.
    /// </param>
    public static SpanBarLayout? Compute(Rect bar, Size badgeText, double scale = 1)
    {
        // The threshold scales too, so at scale 0.5 the cutoff is 15 px.
        if (bar.Width <= MinContentWidth * scale)
        {
            return null;
        }

        var dotSize = DotSize * scale;
        var dot = new Rect(bar.X + DotLeftPad * scale, bar.Y + (bar.Height - dotSize) / 2,
            dotSize, dotSize);

        // Below the minimum legible scale the dot alone is the contents.
        if (scale < MinTextScale)
        {
            return new SpanBarLayout(dot, null, null);
        }

        var nameLeft = dot.Right + GapAfterDot * scale;

        var badgeWidth = badgeText.Width + BadgePadX * scale * 2;
        var badgeHeight = badgeText.Height + BadgeVerticalPad * scale;
        // Example at scale 1 on a bar from x 0 to 100 with badge text 20 wide: the badge is 32
        // wide and starts at 64, while the name starts at 28 (8 + 12 + 8).
        var badgeLeft = bar.Right - BadgeRightPad * scale - badgeWidth;
        // The badge is dropped when it would reach the name's left edge, so it never overlaps the
        // dot or its gap.
        Rect? badge = badgeLeft <= nameLeft
            ? null
            : new Rect(badgeLeft, bar.Y + (bar.Height - badgeHeight) / 2, badgeWidth, badgeHeight);

        // Without a badge, the name keeps the same right padding the badge would have used.
        var nameEnd = badge is { } b ? b.X - NameBadgeGap * scale : bar.Right - BadgeRightPad * scale;
        var nameWidth = nameEnd - nameLeft;
        // A name exactly MinNameWidth times the scale wide is still dropped. In the example above,
        // the name runs from 28 to 60, 32 wide, so it is kept.
        Rect? name = nameWidth <= MinNameWidth * scale
            ? null
            : new Rect(nameLeft, bar.Y, nameWidth, bar.Height);

        return new SpanBarLayout(dot, badge, name);
    }

    /// <summary>
    /// The segment the contextual label belongs to: the first whose layout holds the name at
    /// the given scale, else the widest (first of ties).
    /// </summary>
    public static int LabelSegmentIndex(
        IReadOnlyList<Rect> segments,
        Size badgeText,
        double scale = 1
    )
    {
        // An empty list still returns 0, so callers must not index with it unchecked.
        var widest = 0;
        for (var i = 0; i < segments.Count; i++)
        {
            // The first segment that shows a name wins, even if a later one is wider.
            if (Compute(segments[i], badgeText, scale) is { Name: not null })
            {
                return i;
            }

            // Strict comparison keeps the first of equally wide segments.
            if (segments[i].Width > segments[widest].Width)
            {
                widest = i;
            }
        }

        return widest;
    }

    /// <summary>
    /// True when any segment's layout draws a name.
    /// </summary>
    public static bool ShowsName(IReadOnlyList<Rect> segments, Size badgeText, double scale = 1)
    {
        foreach (Rect segment in segments)
        {
            if (Compute(segment, badgeText, scale) is { Name: not null })
            {
                return true;
            }
        }

        return false;
    }
}
