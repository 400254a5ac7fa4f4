using System;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.PathEngine
{
    /// <summary>
    /// Evenly distributes a specific number of LED points along any <see cref="ArrangementPath"/>
    /// type by sampling the path's evaluator at evenly-spaced t-values.
    /// </summary>
    public static class PathDistributor
    {
        /// <summary>
        /// Returns <paramref name="count"/> positions spread evenly along <paramref name="path"/>.
        /// The spacing depends on <see cref="ArrangementPath.Type"/>.
        /// </summary>
        public static (double X, double Y)[] DistributeEven(ArrangementPath path, IPathEvaluator evaluator, int count)
        {
            if (count <= 0) return Array.Empty<(double, double)>();

            var result = new (double, double)[count];
            // A single LED sits at the path's centre parameter rather than at either end.
            if (count == 1)
            {
                result[0] = evaluator.Evaluate(path, 0.5);
                return result;
            }

            // Closed: [0, 1) — endpoints are shared with first/last LEDs so they are excluded
            // and spacing is computed as 1/N.
            // Open: [0, 1] — both ends are distinct LED positions so both are included.
            double divisor = path.Type is PathType.Polygon or PathType.Circle or PathType.Ellipse ? count : count - 1;
            for (var i = 0; i < count; i++)
            {
                var t = i / divisor;
                result[i] = evaluator.Evaluate(path, t);
            }
            return result;
        }
    }
}
