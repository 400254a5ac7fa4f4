using RALBENOR.Data.Extensions;

namespace RALBENOR.Data.Models.Selection;

/// <summary>
/// Reading order sequencing for a grid of drawn items.
/// Items are grouped into rows by vertical overlap;
/// rows progress top-to-bottom; within each row, items are sorted left-to-right,
/// with items whose MiddleX lies within a half-pixel tolerance ordered by Address.
/// </summary>
public static class ReadingOrder
{
    public readonly record struct Drawn<T>(T Item, double Left, double Top, double Right, double Bottom, int Address)
    {
        public double MiddleX => (Left + Right) / 2.0;
    }

    /// <summary>
    /// Rows are formed from the first item's Top down to the lowest Bottom seen so far, so a tall
    /// item extends its row and pulls in items that start beside it. An empty input yields an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<T> Of<T>(IReadOnlyList<Drawn<T>> drawn, double halfPixel)
    {
        // Order by ascending Top, with Address breaking ties.
        // An item starts a new row when its Top is at or below the lowest Bottom of the current row.
        var byTop = drawn.OrderBy(d => d.Top).ThenBy(d => d.Address);

        var rows = new List<List<Drawn<T>>>();
        // Negative infinity plus the empty-row check make the first item always open a row.
        double currentRowTop = double.NegativeInfinity;
        var currentRow = new List<Drawn<T>>();

        foreach (var d in byTop)
        {
            // Comparison is >=, so an item whose Top equals the row's lowest Bottom only touches
            // it and starts a new row.
            if (currentRow.Count == 0 || d.Top >= currentRowTop)
            {
                // New row.
                rows.Add(currentRow = [d]);
                currentRowTop = d.Bottom;
            }
            else
            {
                currentRow.Add(d);
                // The row bottom only grows: items 0..10 and 5..30 make a row reaching 30, so an
                // item at Top 20 joins it.
                currentRowTop = Math.Max(currentRowTop, d.Bottom);
            }
        }

        // Sorting by MiddleX before batching is required, because Batch assumes ascending MiddleX
        // when it scans forward.
        return rows
            .SelectMany(r => r.OrderBy(d => d.MiddleX).ThenBy(d => d.Address).ToList().Batch(halfPixel))
            .Select(d => d.Item)
            .ToList();
    }

    // Within a row sorted by MiddleX, group each item with the following items whose MiddleX
    // is within the half-pixel tolerance of it, then order each tolerance group by .Address ascending.
    // Batching example: assume halfPixel = 0.5, and items are at MiddleX positions 0, 0.3, 0.6, 0.9, 1.2
    // The groups are (0, 0.3), (0.6, 0.9) and (1.2), each ordered by their Address.
    private static IEnumerable<Drawn<T>> Batch<T>(this List<Drawn<T>> row, double halfPixel)
    {
        // Each group is anchored to its first item, not chained: with tolerance 0.5, positions 0,
        // 0.4, 0.8 give groups (0, 0.4) and (0.8), although 0.4 and 0.8 are within 0.5.
        for (int index = 0; index < row.Count; )
        {
            int nextIndex;

            // Find all items within the tolerance of the current index.
            for (nextIndex = index + 1; nextIndex < row.Count && (row[nextIndex].MiddleX - row[index].MiddleX) <= halfPixel; nextIndex++) ;

            // Return the batch of items, ordered by their Address in ascending order.
            foreach (var item in row.Skip(index).Take(nextIndex - index).OrderBy(d => d.Address))
            {
                // Every item is yielded exactly once, since index jumps to the first item outside
                // the group.
                yield return item;
            }

            // Move to the next unprocessed item.
            index = nextIndex;
        }
    }
}
