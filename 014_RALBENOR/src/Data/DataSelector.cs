/*
 * Splits arrays into pages: GetPage returns the slice from startOffset up to, but not including,
 * endOffset, and SplitToPages counts pages.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Data;

public sealed class DataSelector : IDataSelector
{
    public T[] GetPage<T>(T[] input, int startOffset, int endOffset)
    {
        return input[startOffset..endOffset];
    }

    public void SplitToPages<T>(IEnumerable<T> input, int pageSize, out int pagesCount, out int lastPageSize)
    {
        Guard.IsNotNull(input);
        var size = input.Count();
        // For 25 items and pageSize 10, pagesCount is 2 full pages and lastPageSize is 5; a
        // pageSize of zero throws.
        lastPageSize = size % pageSize;
        pagesCount = size / pageSize;
    }
}
