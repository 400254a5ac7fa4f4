using System.Collections.Generic;

namespace RALBENOR.Data;

/// <summary>
/// Paging helpers (<see cref="DataSelector"/>).
/// </summary>
public interface IDataSelector
{
    T[] GetPage<T>(T[] input, int startOffset, int endOffset);
    void SplitToPages<T>(IEnumerable<T> input, int pageSize, out int pagesCount, out int lastPageSize);
}
