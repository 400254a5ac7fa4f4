/*
 * Finds where a dragged LED should snap, either to the nearest grid intersection or beside another
 * LED, and returns null when no target is close enough. Both public methods use the injected
 * position manager for relative-to-pixel conversion, and both apply hysteresis: an LED that is
 * already snapped gets a larger threshold, so it must move farther before it is released. Grid
 * snapping maps the LED into grid units, tests only the single nearest intersection, and divides
 * that intersection by the canvas size to get the result.
 */
using Avalonia;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;
using System.Collections.Generic;

namespace RALBENOR.Avalonia.Utils.LedMapping;

public sealed class LedSnappingService(
    IPointPositionManager pointPositionManager
) : ILedSnappingService
{
    private readonly IPointPositionManager _pointPositionManager = pointPositionManager;

    public PointRelativePosition? CalculateGridSnapPosition(
        PointRelativePosition currentPosition,
        GridSnapConfiguration config,
        bool isCurrentlySnapped = false)
    {
        // Calculate grid step size (convert generic width/height to step size)
        var horizontalStepSize = config.GridWidth / config.GridColumns;
        // One grid cell per column or row, e.g. GridWidth 400 over 8 columns gives 50.
        var verticalStepSize = config.GridHeight / config.GridRows;

        // Calculate snap threshold with hysteresis
        var baseThreshold = System.Math.Max(
            System.Math.Min(horizontalStepSize, verticalStepSize) * config.SnapThresholdMultiplier,
            config.MinimumSnapThreshold);

        var effectiveThreshold = isCurrentlySnapped
            ? baseThreshold * config.SnapExitThresholdMultiplier
            : baseThreshold;

        // Convert relative position to absolute pixel position
        var absoluteX = _pointPositionManager.ToAbsolute(
            currentPosition.Horizontal,
            0,
            config.CanvasWidth);

        // ToAbsolute clamps relative values outside 0–1 to the canvas edges and guards that the
        // canvas size is greater than zero.
        var absoluteY = _pointPositionManager.ToAbsolute(
            currentPosition.Vertical,
            0,
            config.CanvasHeight);

        // Calculate LED center in grid coordinates
        var ledCenterX = (absoluteX / config.CanvasWidth) * config.GridWidth;
        // Rescales pixels into grid units, e.g. 300 px on a 600 px canvas with GridWidth 400
        // becomes 200.
        var ledCenterY = (absoluteY / config.CanvasHeight) * config.GridHeight;

        // Find the nearest grid intersection within the threshold
        var nearestIntersection = FindNearestGridIntersection(
            ledCenterX,
            ledCenterY,
            horizontalStepSize,
            verticalStepSize,
            config.GridColumns,
            config.GridRows,
            effectiveThreshold);

        if (nearestIntersection is null)
        {
            // The nearest intersection lies beyond the effective threshold.
            return null;
        }

        // Convert back to relative coordinates
        var snapX = (nearestIntersection.X / config.CanvasWidth);
        var snapY = (nearestIntersection.Y / config.CanvasHeight);

        return new PointRelativePosition
        {
            Horizontal = snapX,
            Vertical = snapY
        };
    }

    /// <summary>
    /// Candidates are the positions one LED width plus one pixel to the right, left, below and
    /// above the target; the nearest one is accepted only if its pixel distance is within LedWidth
    /// × SnapThresholdMultiplier, e.g. 20 × 0.75 = 15 px, or 22.5 px while snapped with the default
    /// exit multiplier.
    /// </summary>
    public PointRelativePosition? CalculatePointSnapPosition(
        PointRelativePosition currentPosition,
        PointRelativePosition targetPosition,
        PointSnapConfiguration config,
        bool isCurrentlySnapped = false)
    {
        // Get connecting positions around the target point
        var connectingPositions = _pointPositionManager.GetPointsConnectingPositions(
            targetPosition,
            config.LedWidth,
            config.CanvasWidth,
            config.CanvasHeight);

        // Find closest connecting position
        var closestSnapPosition = GetClosestConnectingPosition(currentPosition, connectingPositions);

        if (closestSnapPosition is null)
        {
            // Reached only when the manager yields no candidates.
            return null;
        }

        // Calculate actual distance in pixels
        var distance = _pointPositionManager.GetDistanceInPixels(
            currentPosition,
            closestSnapPosition.Value,
            config.CanvasWidth,
            config.CanvasHeight);

        // Calculate threshold with hysteresis
        var baseThreshold = config.LedWidth * config.SnapThresholdMultiplier;
        var effectiveThreshold = isCurrentlySnapped
            ? baseThreshold * config.SnapExitThresholdMultiplier
            : baseThreshold;

        // The comparison is inclusive, so a distance exactly equal to the threshold still snaps.
        return distance <= effectiveThreshold ? closestSnapPosition : null;
    }

    private GridIntersection? FindNearestGridIntersection(
        double ledCenterX,
        double ledCenterY,
        double horizontalStepSize,
        double verticalStepSize,
        int maxHorizontalLines,
        int maxVerticalLines,
        double threshold)
    {
        // Calculate grid line indices
        var horizontalIndex = (int)System.Math.Round(ledCenterX / horizontalStepSize);
        horizontalIndex = System.Math.Clamp(horizontalIndex, 0, maxHorizontalLines);

        var verticalIndex = (int)System.Math.Round(ledCenterY / verticalStepSize);
        verticalIndex = System.Math.Clamp(verticalIndex, 0, maxVerticalLines);

        // Calculate grid line positions
        var gridX = horizontalIndex * horizontalStepSize;
        var gridY = verticalIndex * verticalStepSize;

        // Calculate distance to grid intersection
        var deltaX = ledCenterX - gridX;
        var deltaY = ledCenterY - gridY;
        var distance = System.Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

        if (distance <= threshold)
        {
            return new GridIntersection
            {
                X = gridX,
                Y = gridY,
                VerticalLineIndex = horizontalIndex,
                HorizontalLineIndex = verticalIndex,
                Distance = distance
            };
        }

        return null;
    }

    /// <summary>
    /// Compares squared distances in relative units, so no square root is needed. The strict
    /// comparison keeps the first of equally near candidates, and an empty sequence returns null.
    /// </summary>
    private PointRelativePosition? GetClosestConnectingPosition(
        PointRelativePosition currentPosition,
        IEnumerable<PointRelativePosition> connectingPositions)
    {
        PointRelativePosition? closest = null;
        double closestDistanceSquared = double.MaxValue;
        foreach (var connectingPosition in connectingPositions)
        {
            var deltaX = connectingPosition.Horizontal - currentPosition.Horizontal;
            var deltaY = connectingPosition.Vertical - currentPosition.Vertical;
            var distanceSquared = deltaX * deltaX + deltaY * deltaY;

            if (distanceSquared < closestDistanceSquared)
            {
                closestDistanceSquared = distanceSquared;
                closest = connectingPosition;
            }
        }

        return closest;
    }

    /// <summary>
    /// X and Y are in grid units.
    /// </summary>
    private sealed record GridIntersection
    {
        public double X { get; init; }
        public double Y { get; init; }
        public int VerticalLineIndex { get; init; }
        public int HorizontalLineIndex { get; init; }
        public double Distance { get; init; }
    }
}
