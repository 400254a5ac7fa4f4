using System;
using Avalonia.Data.Converters;

namespace RALBENOR.Avalonia.Converters;

/// <summary>
/// How many columns an adaptive button grid uses. <see cref="MostInOneRow"/> is the widest grid a
/// column count can widen to — past it, the grid falls back to two columns.
/// </summary>
public static class ModeButtonColumns
{
    public const int MostInOneRow = 3;

    /// <summary>
    /// Counts of 1 to 3 fill one row, more give two columns, and 0 or less gives 1, e.g. 5 gives 2.
    /// </summary>
    public static int For(int count)
    {
        if (count > MostInOneRow)
            return 2;

        return Math.Max(count, 1);
    }

    /// <summary>
    /// Converter form of <see cref="For"/>, for a column count bound straight to a control.
    /// </summary>
    public static readonly IValueConverter FromCount =
        new FuncValueConverter<int, int>(For);
}
