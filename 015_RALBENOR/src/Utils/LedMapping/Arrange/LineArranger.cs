/*
 * Places the unlocked LED points on a straight line in relative coordinates, with neighbours 3
 * canvas units apart. Arrange records the canvas size and point set and pins the first unlocked
 * point to the start remembered from the previous Arrange. It then lines the rest up to that
 * point's right and stores their midpoint as both start and last state. Move re-spreads the same
 * points centred on a given point and turned by an angle, using the canvas width recorded by
 * Arrange.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Avalonia;

using CommunityToolkit.Diagnostics;

using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.Arrange;

public sealed class LineArranger : ILineArranger
{
    #region ILineArranger

    public void Arrange(IEnumerable<ILedPoint> points,
                        double canvasWidth,
                        double canvasHeight)
    {
        this.canvasWidth = canvasWidth;
        this.canvasHeight = canvasHeight;

        this.allPoints = points;
        
        // Canvas size and point set are stored before this exit, so a later Move still uses them.
        if(points is null || points.Any() == false || this.PointsToMove.Length == 0)
        {
            return;
        }

        // Converts 3 canvas units to a fraction of the width, e.g. a 600-wide canvas gives a step
        // of 0.005.
        var widthProportion = 3.AsFloat() / canvasWidth;

        var point1 = this.PointsToMove[0];

        // A remembered start of exactly (0, 0) equals default and counts as none, so the first
        // point keeps its current position.
        if(this.lastStartPoint != default)
        {
            point1.HorizontalRelativeCenter = this.lastStartPoint.X;
            point1.VerticalRelativeCenter = this.lastStartPoint.Y;
        }

        var p1 = new Point(point1.HorizontalRelativeCenter, point1.VerticalRelativeCenter);

        this.lastStartPoint = p1;
        Point p2 = p1;

        var index = 1.AsInt();

        while(index < this.PointsToMove.Length)
        {
            var point = this.PointsToMove[index];

            point.VerticalRelativeCenter = point1.VerticalRelativeCenter;
            // Each point shares the first point's row and sits index steps to its right; p2 ends
            // as the last point placed.
            point.HorizontalRelativeCenter = point1.HorizontalRelativeCenter + (index * widthProportion);

            p2 = new Point(point.HorizontalRelativeCenter, point.VerticalRelativeCenter);

            index += 1.AsInt();
        }

        // The midpoint of the first and last points becomes the centre that Move spreads around;
        // with a single point it is that point's own position.
        var centerX = (p1.X + p2.X) / 2.AsFloat();
        var centerY = (p1.Y + p2.Y) / 2.AsFloat();

        var state = new LinePositionDescription
        {
            RelativeCenterX = centerX,
            RelativeCenterY = centerY,
            RotateAngle = 0.AsInt()
        };

        this.StartState = state;
        this.LastState = state;
    }

    private IEnumerable<ILedPoint>? allPoints;
    private Point lastStartPoint;

    /// <summary>
    /// Filtered afresh on each read and empty when no points are stored.
    /// </summary>
    public ILedPoint[] PointsToMove => (allPoints is null ? null : allPoints.Where(a => a.IsLocked == false).ToArray())
     ?? Array.Empty<ILedPoint>();

    public void Move(LinePositionDescription newState)
    {
        Guard.IsNotNull(newState);

        var points = this.PointsToMove;

        var centralPoint = new Point(newState.RelativeCenterX, newState.RelativeCenterY);

        var radians = newState.RotateAngle * Math.PI / 180;

        if(points is not null && points.Any())
        {
            var modifiable = new List<ILedPoint>();
            modifiable.AddRange(points);

            var ordered = modifiable.ToArray();

            var maxPointsBeforeStretch = ordered.Length;

            // Same step as in Arrange; before any Arrange the default width of 6 makes it 0.5.
            var pointSpacing = 3.AsFloat() / canvasWidth;

            // Total length of the line, halved below to centre it, e.g. 3 points at a step of 0.01
            // give 0.02 and offsets of -0.01, 0 and 0.01.
            var spaceBetweenPoints = maxPointsBeforeStretch > 1.AsInt()
                ? (maxPointsBeforeStretch - 1.AsInt()) * pointSpacing
                : 0.AsFloat();

            var index = 0.AsInt();

            while(index < ordered.Length)
            {
                var newX = (index * pointSpacing) - spaceBetweenPoints / 2.AsFloat();

                // Each offset runs along the angle from the centre, e.g. at 90 degrees the points
                // stack vertically around RelativeCenterY.
                var rotatedX = newX * Math.Cos(radians) + centralPoint.X;
                var rotatedY = newX * Math.Sin(radians) + centralPoint.Y;

                var point = ordered[index];

                point.HorizontalRelativeCenter = rotatedX;
                point.VerticalRelativeCenter = rotatedY;

                index += 1.AsInt();
            }
        }

        LastState = newState;
    }

    public LinePositionDescription LastState { get; private set; } = new();
    public LinePositionDescription StartState { get; private set; } = new();

    #endregion

    #region Fields

    /// <summary>
    /// Used only until Arrange stores the real canvas size.
    /// </summary>
    private double canvasWidth = 6.AsFloat();
    private double canvasHeight = 6.AsFloat();

    #endregion
}
