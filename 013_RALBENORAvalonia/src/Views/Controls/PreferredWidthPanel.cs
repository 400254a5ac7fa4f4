using System;
using Avalonia;
using Avalonia.Controls;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// A panel that asks for <see cref="PreferredWidth"/> and gives up width when its parent has less
/// room; its children are stretched over the whole panel. NaN sizes it to its children.
/// </summary>
public class PreferredWidthPanel : Panel
{
    public static readonly StyledProperty<double> PreferredWidthProperty =
        AvaloniaProperty.Register<PreferredWidthPanel, double>(nameof(PreferredWidth), double.NaN);

    static PreferredWidthPanel()
    {
        AffectsMeasure<PreferredWidthPanel>(PreferredWidthProperty);
    }

    public double PreferredWidth
    {
        get => GetValue(PreferredWidthProperty);
        set => SetValue(PreferredWidthProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double preferred = PreferredWidth;
        double width = double.IsNaN(preferred) ? availableSize.Width : Math.Min(preferred, availableSize.Width);
        var childSize = new Size(width, availableSize.Height);

        double desiredWidth = 0;
        double desiredHeight = 0;
        foreach (Control child in Children)
        {
            child.Measure(childSize);
            desiredWidth = Math.Max(desiredWidth, child.DesiredSize.Width);
            desiredHeight = Math.Max(desiredHeight, child.DesiredSize.Height);
        }

        return new Size(double.IsNaN(preferred) ? desiredWidth : width, desiredHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var rect = new Rect(finalSize);
        foreach (Control child in Children)
        {
            child.Arrange(rect);
        }

        return finalSize;
    }
}
