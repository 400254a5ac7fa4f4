using System;
using System.Collections.Generic;

namespace RALBENOR.Data.Mapping;

/// <summary>
/// Packs items into rows left to right, in the given order, within a width.
/// </summary>
public static class LayoutPacker
{
    /// <summary>
    /// Fills each row with the next items while their widths, plus <paramref name="gap"/> between
    /// neighbours, fit in <paramref name="availableWidth"/>; the next item that would not fit
    /// starts a new row. A row always takes at least one item, so an item wider than the width
    /// stands alone in its row. No items give no rows.
    /// </summary>
    public static List<List<T>> Pack<T>(IReadOnlyList<T> items, Func<T, double> width, double availableWidth, double gap)
    {
        var rows = new List<List<T>>();
        List<T>? row = null;
        double used = 0;
        foreach (var item in items)
        {
            var itemWidth = width(item);
            if (row is not null && used + gap + itemWidth <= availableWidth)
            {
                row.Add(item);
                used += gap + itemWidth;
                continue;
            }

            row = new List<T> { item };
            rows.Add(row);
            used = itemWidth;
        }

        return rows;
    }
}
