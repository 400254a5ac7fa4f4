/*
 * Computes a snapped position for a dragged point, either onto a grid or onto a target point, with
 * the prior snap state passed in.
 */
using RALBENOR.Data;

namespace RALBENOR.Avalonia.Utils.LedMapping;

public interface ILedSnappingService
{
    PointRelativePosition? CalculateGridSnapPosition(PointRelativePosition currentPosition,
        GridSnapConfiguration config, bool isCurrentlySnapped = false);
    PointRelativePosition? CalculatePointSnapPosition(PointRelativePosition currentPosition,
         PointRelativePosition targetPosition, PointSnapConfiguration config, bool isCurrentlySnapped = false);
}
