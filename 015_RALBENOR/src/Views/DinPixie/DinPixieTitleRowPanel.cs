/*
 * Lays out a single row with the first child at the left and each later visible child placed after
 * it in order. Measure sizes the later children at their natural width and gives the first child
 * the remaining width. Arrange repeats that split, so the first child is never wider than its
 * measured width. The fixed children then start right where the first child ends.
 */
namespace RALBENOR.Views.DinPixie;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Fixed-size controls on the right, the first child fills the remaining width.
/// </summary>
public sealed class DinPixieTitleRowPanel : Panel
{
    /// <summary>
    /// The gap is added before every visible fixed child, including the first one after the main
    /// child.
    /// </summary>
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<DinPixieTitleRowPanel, double>(nameof(Spacing), 8);

    static DinPixieTitleRowPanel()
    {
        // Changing Spacing triggers a new measure, so the fixed widths and the main child's share
        // are recomputed.
        AffectsMeasure<DinPixieTitleRowPanel>(SpacingProperty);
    }

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Children.Count == 0)
            return default;

        double fixedWidth = 0;
        double maxH = 0;
        foreach (Control child in GetFixedChildren())
        {
            // Infinite width lets each fixed child report its natural width.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            fixedWidth += Spacing + child.DesiredSize.Width;
            maxH = Math.Max(maxH, child.DesiredSize.Height);
        }

        Control mainScreen = Children[0];
        // Example: with width 300, Spacing 8 and fixed widths 40 and 20, fixedWidth is 76, so the
        // first child is measured at 224.
        double constrainedW = double.IsInfinity(availableSize.Width)
            ? double.PositiveInfinity
            : Math.Max(0, availableSize.Width - fixedWidth);
        mainScreen.Measure(new Size(constrainedW, availableSize.Height));
        maxH = Math.Max(maxH, mainScreen.DesiredSize.Height);

        return new Size(mainScreen.DesiredSize.Width + fixedWidth, maxH);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count == 0)
            return finalSize;

        double fixedWidth = GetFixedChildren().Sum(child => child.DesiredSize.Width + Spacing);

        Control mainScreen = Children[0];
        // Clamping to zero keeps the width valid when the fixed children alone overflow the row.
        double mainScreenWidth = Math.Min(mainScreen.DesiredSize.Width, Math.Max(0, finalSize.Width - fixedWidth));
        mainScreen.Arrange(new Rect(0, 0, mainScreenWidth, finalSize.Height));

        double xPos = mainScreenWidth;
        foreach (Control child in GetFixedChildren())
        {
            xPos += Spacing;
            // Only Center alignment is honoured; any other value places the child at the top.
            double yPos = child.VerticalAlignment == VerticalAlignment.Center
                ? (finalSize.Height - child.DesiredSize.Height) / 2.0
                : 0;
            child.Arrange(new Rect(xPos, yPos, child.DesiredSize.Width, child.DesiredSize.Height));
            xPos += child.DesiredSize.Width;
        }

        return finalSize;
    }

    /// <summary>
    /// The first child is excluded whether or not it is visible, and hidden children take neither
    /// width nor spacing.
    /// </summary>
    private IEnumerable<Control> GetFixedChildren()
        => Children.Skip(1).Where(child => child.IsVisible);
}
