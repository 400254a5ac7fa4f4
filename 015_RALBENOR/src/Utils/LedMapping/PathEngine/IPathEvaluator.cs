using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.PathEngine;

/// <summary>
/// Probes a path's Bezier segments at parameter t (0..1) to determine
/// the bounding box extents (in segment-local coordinates, scaled by 0.5
/// around the segment center). The <see cref="ArrangementPathComponent"/> uses
/// this when a path starts so an initial centrifugal / linear component
/// can be added without manual configuration.
///
/// Pure function over path state — does not depend on DI or mutable state.
/// </summary>
public interface IPathEvaluator
{
    /// <returns>(x, y) in segment-local coordinates, scaled by 0.5 around segment center.</returns>
    (double x, double y) Evaluate(ArrangementPath path, double t);
}
