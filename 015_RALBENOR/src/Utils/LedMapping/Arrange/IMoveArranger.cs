using System.Collections.Generic;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.Arrange;

/// <summary>Moves and scales LED points as one block, relative to their bounding rectangle.</summary>
public interface IMoveArranger : IPointArranger<RelativeMovePositionDescription>
{
    ILedPoint GetLeftPoint(IEnumerable<ILedPoint> ledPoints);

    ILedPoint GetRightPoint(IEnumerable<ILedPoint> ledPoints);

    ILedPoint GetTopPoint(IEnumerable<ILedPoint> ledPoints);

    ILedPoint GetBottomPoint(IEnumerable<ILedPoint> ledPoints);

    (double, double, double, double) GetRectangleForPoints(IEnumerable<ILedPoint> ledPoints);
}
