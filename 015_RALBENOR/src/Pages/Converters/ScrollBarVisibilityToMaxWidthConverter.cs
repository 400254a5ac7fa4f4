/*
 * Picks a maximum width by whether a scroll bar takes room, accepting either a bool for whether
 * the bar shows or a ScrollBarVisibility setting. The two widths default to 310 and 330 and can be
 * set in XAML; conversion is one-way.
 */
using System;
using System.Globalization;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;

namespace RALBENOR.Pages.Converters;

public class ScrollBarVisibilityToMaxWidthConverter : IValueConverter
{
    private double _maxWidthWithoutScrollBar = 310;
    private double _maxWidthWithScrollBar = 330;

    public double MaxWidthWithoutScrollBar
    {
        get
        {
            return _maxWidthWithoutScrollBar;
        }
        set
        {
            _maxWidthWithoutScrollBar = value;
        }
    }

    public double MaxWidthWithScrollBar
    {
        get
        {
            return _maxWidthWithScrollBar;
        }
        set
        {
            _maxWidthWithScrollBar = value;
        }
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A bool reports whether the bar actually shows: with the defaults, true gives 330 and
        // false gives 310.
        if(value is bool scrollBarActuallyShows)
        {
            return scrollBarActuallyShows
                ? MaxWidthWithScrollBar
                : MaxWidthWithoutScrollBar;
        }

        if(value is ScrollBarVisibility v)
        {
            // Hidden and Disabled take no room and give 310; Auto and Visible give 330.
            bool isNotUsingSpace = v == ScrollBarVisibility.Hidden || v == ScrollBarVisibility.Disabled;
            return isNotUsingSpace
                ? MaxWidthWithoutScrollBar
                : MaxWidthWithScrollBar;
        }

        // Null or any other type falls back to the wider value, 330 by default.
        return MaxWidthWithScrollBar;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotImplementedException();
}
