/*
 * Greedily packs items into lines in input order, starting a new line when the next item plus
 * spacing would exceed availableWidth.
 */
using System;
using System.Collections.Generic;

namespace RALBENOR.RenderLib.Shared;

internal static class LineFlowLayout
{
    public static List<List<T>> Wrap<T>(IReadOnlyList<T> items, Func<T, double> width, double availableWidth, double spacing)
    {
        var lines = new List<List<T>>();
        // Non-positive width or no items gives an empty list, not one empty line.
        if (availableWidth <= 0 || items.Count == 0)
        {
            return lines;
        }

        var current = new List<T>();
        var currentWidth = 0d;

        foreach (var item in items)
        {
            var itemWidth = width(item);
            var nextWidth = current.Count == 0 ? itemWidth : currentWidth + spacing + itemWidth;
            // A line needs one item before it can break, so an item wider than availableWidth sits
            // alone. Widths 6 and 6 with spacing 1 in 10 give two lines.
            if (current.Count > 0 && nextWidth > availableWidth)
            {
                lines.Add(current);
                current = [];
                nextWidth = itemWidth;
            }

            current.Add(item);
            currentWidth = nextWidth;
        }

        lines.Add(current);
        return lines;
    }
}
