using System;
using System.Collections.Generic;
using Avalonia;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Models;
using RALBENOR.Data;

namespace RALBENOR.Avalonia.Utils.LedMapping;

/// <summary>
/// Coordinate math for LED positions on the canvas.
///
/// Positions are in *relative* coordinates: points in the unit square
/// (0-1 on both axes). <see cref="ToAbsolute(double, double, double)"/>
/// converts relative values to absolute space, while rotations and
/// transforms operate in relative space on relative inputs.
/// </summary>
public sealed class PointPositionManager : IPointPositionManager
{
    /// <summary>
    /// Returns the distance between two points.
    /// </summary>
    /// <param name="point">The first point.</param>
    /// <param name="otherPoint">The second point.</param>
    /// <returns>The distance between the two points.</returns>
    public double GetDistance(PointRelativePosition point, PointRelativePosition otherPoint)
    {
        // Distance in relative units, so it is not in pixels unless the canvas is a unit square.
        var deltaX = point.Horizontal - otherPoint.Horizontal;
        var deltaY = point.Vertical - otherPoint.Vertical;

        return System.Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }

    /// <summary>
    /// Calculates the distance between two PointRelativePositions in pixel space
    /// </summary>
    /// <param name="pos1">First position</param>
    /// <param name="pos2">Second position</param>
    /// <param name="canvasWidth">Canvas width in pixels</param>
    /// <param name="canvasHeight">Canvas height in pixels</param>
    /// <returns>Distance in pixels</returns>
    public double GetDistanceInPixels(PointRelativePosition pos1, PointRelativePosition pos2, double canvasWidth, double canvasHeight)
    {
        // Each coordinate is clamped to 0..1 before scaling, so points off the canvas are measured
        // at the edge.
        var x1 = ToAbsolute(pos1.Horizontal, 0, canvasWidth);
        var y1 = ToAbsolute(pos1.Vertical, 0, canvasHeight);
        var x2 = ToAbsolute(pos2.Horizontal, 0, canvasWidth);
        var y2 = ToAbsolute(pos2.Vertical, 0, canvasHeight);

        var deltaX = x2 - x1;
        var deltaY = y2 - y1;
        return System.Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
    }

    /// <summary>
    /// Converts a normal value to a relative value between 0 and 1.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The converted value as a relative value between 0 and 1.</returns>
    public double ToRelative(double value)
    {
        return ToRelative(value, 0, 1);
    }

    public double ToRelative(double value, double min, double max)
    {
        // Throws unless max is greater than min, which rules out a zero spread.
        Guard.IsGreaterThan(max, min);
        var spread = max - min;

        // Clamped: with min 0 and max 200, 50 gives 0.25, -10 gives 0 and 300 gives 1.
        return value < min ? 0 : value > max ? 1 : (value - min) / spread;
    }

    public double ToAbsolute(double value, double min, double max)
    {
        Guard.IsGreaterThan(max, min);
        var spread = max - min;

        // Inverse of ToRelative, also clamped: 0.25 on 0..200 gives 50.
        return value < 0 ? min : value > 1 ? max : min + spread * value;
    }

    /// <summary>
    /// Gets the points connecting the specified position in relative terms (relative to
    /// the canvas size and its point width).
    /// </summary>
    /// <param name="position">The position to calculate connecting points for.</param>
    /// <param name="pointWidth">The width of each point.</param>
    /// <param name="width">The width of the control.</param>
    /// <param name="height">The height of the control.</param>
    /// <returns>An enumerable of PointRelativePosition representing the connecting points.</returns>
    public IEnumerable<PointRelativePosition> GetPointsConnectingPositions(PointRelativePosition position, double pointWidth, double width, double height)
    {
        // One LED width plus one pixel, so snapped LEDs sit side by side with a one-pixel gap; 20
        // on a 210-pixel canvas gives 0.1.
        var horizontalOffset = ToRelative(pointWidth + 1, 0, width);
        var verticalOffset = ToRelative(pointWidth + 1, 0, height);

        // Yield the right point
        yield return new PointRelativePosition
        {
            Horizontal = position.Horizontal + horizontalOffset,
            Vertical = position.Vertical
        };

        // Yield the left point
        yield return new PointRelativePosition
        {
            Horizontal = position.Horizontal - horizontalOffset,
            Vertical = position.Vertical
        };

        // Yield the top point
        yield return new PointRelativePosition
        {
            Horizontal = position.Horizontal,
            Vertical = position.Vertical + verticalOffset
        };

        // Yield the bottom point
        yield return new PointRelativePosition
        {
            Horizontal = position.Horizontal,
            Vertical = position.Vertical - verticalOffset
        };
    }

    /// <summary>
    /// Gets the angle in degrees between the specified point and another point with respect to a center point.
    /// </summary>
    /// <param name="point">The point to measure the angle from.</param>
    /// <param name="otherPoint">The point to measure the angle to.</param>
    /// <param name="center">The center point.</param>
    /// <returns>The angle in degrees between the two points.</returns>
    public double GetAngleInDegrees(PointRelativePosition point, PointRelativePosition otherPoint, PointRelativePosition center)
    {
        var dx1 = point.Horizontal - center.Horizontal;
        var dy1 = point.Vertical - center.Vertical;

        var dx2 = otherPoint.Horizontal - center.Horizontal;
        var dy2 = otherPoint.Vertical - center.Vertical;

        // Atan2 keeps the quadrant, so the result covers the full turn.
        var angle1 = System.Math.Atan2(dy1, dx1);
        var angle2 = System.Math.Atan2(dy2, dx2);

        var angleDegrees = (angle2 - angle1) * (180.0 / System.Math.PI);

        // Shifts into 0..360: a raw -90 becomes 270.
        if (angleDegrees < 0)
        {
            angleDegrees += 360.0;
        }

        return angleDegrees;
    }

    public PointRelativePosition ToPointRelativePosition(Point relativePoint) => new() {
        Horizontal = relativePoint.X,
        Vertical = relativePoint.Y
    };

    public Point ToAvaloniaPoint(PointRelativePosition relativePoint) => new(relativePoint.Horizontal, relativePoint.Vertical);

    /// <summary>
    /// Gets the new position in RELATIVE terms after applying a rotation and taking the aspect ratio into account.
    /// </summary>
    public PointRelativePosition GetNewPosition(PointRelativePosition position, PointRelativePosition center, double angleInDegrees, double aspectRatio)
    {
        // Calculate the delta from the center
        var deltaX = position.Horizontal - center.Horizontal;

        var deltaY = position.Vertical - center.Vertical;

        // Apply aspect ratio
        var adjustedDeltaX = deltaX * aspectRatio;

        // Convert the angle to radians
        var angleInRadians = angleInDegrees * System.Math.PI / 180.0;

        // Calculate the new position
        var cos = System.Math.Cos(angleInRadians);
        var sin = System.Math.Sin(angleInRadians);

        var newX = adjustedDeltaX * cos - deltaY * sin;
        var newY = adjustedDeltaX * sin + deltaY * cos;

        // Undo the aspect ratio
        newX /= aspectRatio;

        // Add the center back to the new position
        var finalX = newX + center.Horizontal;
        var finalY = newY + center.Vertical;

        return new PointRelativePosition
        {
            Horizontal = finalX,
            Vertical = finalY
        };
    }

    public double GetAspectRatio(double width, double height)
    {
        // Throws on zero or negative sizes rather than dividing by zero.
        Guard.IsGreaterThan(width, 0);
        Guard.IsGreaterThan(height, 0);

        return width / height;
    }

    public Rect RotateRect(Rect rect, PointRelativePosition center, double angleInDegrees, double aspectRatio)
    {
        var topLeft = ToPointRelativePosition(rect.TopLeft);
        var bottomRight = ToPointRelativePosition(rect.BottomRight);

        // Calculate the rotated corners
        var rotatedTopLeft = GetNewPosition(topLeft, center, -angleInDegrees, aspectRatio);
        var rotatedBottomRight = GetNewPosition(bottomRight, center, -angleInDegrees, aspectRatio);
        var rotatedTopRight = GetNewPosition(ToPointRelativePosition(rect.TopRight), center, -angleInDegrees, aspectRatio);
        var rotatedBottomLeft = GetNewPosition(ToPointRelativePosition(rect.BottomLeft), center, -angleInDegrees, aspectRatio);

        // Calculate the new rectangle
        var x = System.Math.Min(System.Math.Min(rotatedTopLeft.Horizontal, rotatedBottomRight.Horizontal), System.Math.Min(rotatedTopRight.Horizontal, rotatedBottomLeft.Horizontal));
        var y = System.Math.Min(System.Math.Min(rotatedTopLeft.Vertical, rotatedBottomRight.Vertical), System.Math.Min(rotatedTopRight.Vertical, rotatedBottomLeft.Vertical));
        var width = System.Math.Max(System.Math.Max(rotatedTopLeft.Horizontal, rotatedBottomRight.Horizontal), System.Math.Max(rotatedTopRight.Horizontal, rotatedBottomLeft.Horizontal)) - x;
        var height = System.Math.Max(System.Math.Max(rotatedTopLeft.Vertical, rotatedBottomRight.Vertical), System.Math.Max(rotatedTopRight.Vertical, rotatedBottomLeft.Vertical)) - y;

        return new Rect(x, y, width, height);
    }

    public Rect ResizeRotatedRect(Rect originalRect, ResizeMode resizeMode, Point pointerPosition)
    {
        switch (resizeMode)
        {
            // The opposite corner stays fixed; Rect built from two points normalizes if the
            // pointer crosses over.
            case ResizeMode.TopLeft:
                // Change the top left corner
                return new Rect(pointerPosition, originalRect.BottomRight);
            case ResizeMode.TopRight:
                // Change the top right corner
                return new Rect(
                    new Point(originalRect.TopLeft.X, pointerPosition.Y),
                    new Point(pointerPosition.X, originalRect.BottomRight.Y));
            case ResizeMode.BottomLeft:
                // Change the bottom left corner
                return new Rect(
                    new Point(pointerPosition.X, originalRect.TopLeft.Y),
                    new Point(originalRect.BottomRight.X, pointerPosition.Y));
            case ResizeMode.BottomRight:
                // Change the bottom right corner
                return new Rect(originalRect.TopLeft, pointerPosition);
            default:
                // Move, Rotate and None are not corners and cannot resize.
                throw new NotSupportedException();
        }
    }
}
