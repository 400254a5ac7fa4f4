/*
 * Geometry helpers for the LED mapping canvas. They convert between relative positions and
 * Avalonia points and measure distances and angles. They also rotate or resize rectangles around a
 * centre, passing an aspect ratio.
 */
using Avalonia;
using RALBENOR.Data;
using RALBENOR.Avalonia.Models;

namespace RALBENOR.Avalonia.Utils.LedMapping;

public interface IPointPositionManager
{
    double GetDistance(PointRelativePosition point, PointRelativePosition otherPoint);
    
    /// <summary>
    /// This takes the canvas size so that relative positions can be measured in pixels rather than
    /// in relative units.
    /// </summary>
    double GetDistanceInPixels(PointRelativePosition pos1, PointRelativePosition pos2, 
        double canvasWidth, double canvasHeight);

    double ToRelative(double value);
    
    /// <summary>
    /// This pairs with ToAbsolute over the same min and max bounds.
    /// </summary>
    double ToRelative(double value, double min, double max);
    
    double ToAbsolute(double value, double min, double max);
    
    IEnumerable<PointRelativePosition> GetPointsConnectingPositions(PointRelativePosition position,
        double pointWidth, double width, double height);

    double GetAngleInDegrees(PointRelativePosition point, PointRelativePosition otherPoint, PointRelativePosition center);
    
    PointRelativePosition ToPointRelativePosition(Point relativePoint);

    Point ToAvaloniaPoint(PointRelativePosition relativePoint);

    PointRelativePosition GetNewPosition(PointRelativePosition position,
        PointRelativePosition center, double angleInDegrees, double aspectRatio);

    double GetAspectRatio(double width, double height);

    Rect RotateRect(Rect rect, PointRelativePosition center, double angleInDegrees, double aspectRatio);

    /// <summary>
    /// The ResizeMode value picks the corner handle, rotation or move that the pointer drives.
    /// </summary>
    Rect ResizeRotatedRect(Rect originalRect, ResizeMode resizeMode, Point pointerPosition);
}
