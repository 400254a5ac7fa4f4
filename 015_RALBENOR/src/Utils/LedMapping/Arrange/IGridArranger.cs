/*
 * Extends IPointArranger with GridDescription state, adding row and column counts derived from
 * points, and ways to compute a start position or build a state from counts.
 */
using System.Collections.Generic;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.Arrange;

/// <summary>Lays LED points out in rows and columns.</summary>
public interface IGridArranger : IPointArranger<GridDescription>
{
    uint CalculateRowCount(IEnumerable<ILedPoint> points);

    uint CalculateColumnCount(IEnumerable<ILedPoint> points);

    GridDescription CalculateStartPosition(GridDescription state);

    GridDescription CalculateStartPosition(IEnumerable<ILedPoint> points);

    GridDescription CreateState(uint columnCount, uint rowCount);
}
