using System;
using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.PathEngine;

/// <summary>
/// Evaluates circle paths: t = 0..1 runs once round the circle of <see cref="ArrangementPath.Radius"/>
/// about the transform centre, starting at angle 0 (to the right of the centre) plus
/// <see cref="ArrangementTransform.Rotation"/> degrees, as the older circle arranger placed its
/// points.
///
/// The radius is a fraction of the canvas height; the horizontal offset is divided by
/// <see cref="ArrangementPath.AspectRatio"/> (canvas width / height) so the circle stays round on a
/// canvas that is not square.
/// </summary>
public sealed class CirclePathEvaluator : IPathEvaluator
{
    /// <inheritdoc />
    public (double x, double y) Evaluate(ArrangementPath path, double t)
    {
        var centerX = path.Transform.CenterX;
        var centerY = path.Transform.CenterY;

        // Rotation is in degrees, added to the angle the same way the line evaluator turns its
        // offsets, so 90 moves the first point from the right of the centre to below it.
        var angle = 2.0 * Math.PI * t + path.Transform.Rotation * Math.PI / 180.0;

        // A non-positive aspect ratio would flip or blow up the circle, so it counts as square.
        var aspectRatio = path.AspectRatio > 0 ? path.AspectRatio : 1.0;

        var x = centerX + Math.Cos(angle) * path.Radius / aspectRatio;
        var y = centerY + Math.Sin(angle) * path.Radius;
        return (x, y);
    }
}
