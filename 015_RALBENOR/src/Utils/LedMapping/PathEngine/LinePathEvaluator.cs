using System;
using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.PathEngine
{
    /// <summary>
    /// Evaluates straight-line (<see cref="RALBENOR.Data.Enums.PathType.Line"/>) paths.
    ///
    /// When <see cref="Transform.Rotation"/> is 0 the point is a simple linear interpolation
    /// between the two control points. When a rotation is set, the local offset from the
    /// midpoint of the two control points is scaled by <see cref="ArrangementPath.LineSpacing"/>
    /// and then rotated around the midpoint by the specified angle.
    ///
    /// Only the first two control points are used; any additional points are ignored.
    /// </summary>
    public sealed class LinePathEvaluator : IPathEvaluator
    {
        /// <inheritdoc />
        public (double x, double y) Evaluate(ArrangementPath path, double t)
        {
            var pts = path.ControlPoints;
            // With fewer than two control points there is no segment, so every t maps to the
            // transform centre.
            if (pts.Count < 2) return (path.Transform.CenterX, path.Transform.CenterY);

            var p0 = pts[0]; var p1 = pts[1];

            var midX = (p0.X + p1.X) / 2.0;
            var midY = (p0.Y + p1.Y) / 2.0;

            // Interpolated position along the segment.
            var localX = p0.X + t * (p1.X - p0.X);
            var localY = p0.Y + t * (p1.Y - p0.Y);

            // Apply line spacing by scaling the offset from the midpoint.
            var spacing = path.LineSpacing;
            // Scaling about the midpoint keeps the line centred: spacing 2 on (0,0)-(10,0) at t=1
            // gives 5+5*2 = 15.
            var spacedX = (localX - midX) * spacing;
            var spacedY = (localY - midY) * spacing;

            var rot = path.Transform.Rotation;
            // Exact comparison is a shortcut only; a tiny non-zero rotation still takes the trig
            // path with near-identical results.
            if (rot == 0.0)
                return (midX + spacedX, midY + spacedY);

            // Rotation is in degrees and turns counter-clockwise in a y-up frame, so 90 maps
            // offset (1,0) to (0,1).
            var rad = rot * Math.PI / 180.0;
            var cos = Math.Cos(rad);
            var sin = Math.Sin(rad);
            var rotX = spacedX * cos - spacedY * sin;
            var rotY = spacedX * sin + spacedY * cos;
            return (rotX + midX, rotY + midY);
        }
    }
}
