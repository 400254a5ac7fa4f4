/*
 * Moves LED points on a relative 0..1 canvas by a fixed step, or mirrors them within their
 * bounding rectangle. Arrange stores the points. Move reads the MoveType from a
 * RelativeMovePositionDescription, applies it to every unlocked point through InternalMove, and
 * then records the description as LastState. The extreme-point and rectangle lookups go through
 * selfAssistant, which is this instance unless another IMoveArranger is passed in. The canvas size
 * is ignored because every coordinate is relative.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State.LedMapping;
using RALBENOR.Models.Enums;

namespace RALBENOR.Utils.LedMapping.Arrange
{
    public sealed class MoveArranger : IMoveArranger, IPointArranger<RelativeMovePositionDescription>
    {
        readonly IMoveArranger selfAssistant;
        /// <summary>
        /// Stored as given; PointsToMove re-enumerates it on every read.
        /// </summary>
        IEnumerable<ILedPoint> pointsToMove = Array.Empty<ILedPoint>();
        RelativeMovePositionDescription lastState = new();
        /// <summary>
        /// A default instance that this class never changes.
        /// </summary>
        readonly RelativeMovePositionDescription startState = new();


        public MoveArranger(IMoveArranger? selfAssistant = null)
        {
            selfAssistant ??= this;
            this.selfAssistant = selfAssistant;
        }



        public void Arrange(IEnumerable<ILedPoint> points, double canvasWidth, double canvasHeight)
        {
            // Null becomes empty, so InternalMove returns without work.
            pointsToMove = points ?? Enumerable.Empty<ILedPoint>();
        }



        /// <summary>
        /// One hundredth of the relative width or height per move.
        /// </summary>
        public static double MoveStep => .01;



        private void InternalMove(MoveType moveType)
        {
            double newHorizontalRelative = default, newVerticalRelative = default;

            // Read once, so the rectangle and the loop see the same unlocked points.
            var points = PointsToMove;
            if (!points.Any())
                return;

            // The bounds are taken before any point moves, so mirroring uses the original
            // rectangle.
            var (minimalHorizontalRelative, minimalVerticalRelative, maximalHorizontalRelative, maximalVerticalRelative)
                = selfAssistant.GetRectangleForPoints(points);

            foreach (var ledPoint in points)
            {
                newHorizontalRelative = ledPoint.HorizontalRelativeCenter;
                newVerticalRelative = ledPoint.VerticalRelativeCenter;

                switch (moveType)
                {
                    case MoveType.Right:
                        newHorizontalRelative += MoveStep;
                        break;
                    case MoveType.Left:
                        newHorizontalRelative -= MoveStep;
                        break;
                    case MoveType.Up:
                        // Up lowers the vertical value, so smaller values are higher on the
                        // canvas.
                        newVerticalRelative -= MoveStep;
                        break;
                    case MoveType.Down:
                        newVerticalRelative += MoveStep;
                        break;
                    case MoveType.RemoveRight:
                        // Mirrors horizontally within the bounds. With left 0.2 and right 0.6, a
                        // point at 0.3 (0.1 from the left) goes to 0.5, and the two edge points
                        // swap.
                        var minimalLeftDistance = newHorizontalRelative - minimalHorizontalRelative;
                        newHorizontalRelative = maximalHorizontalRelative - minimalLeftDistance;
                        break;
                    case MoveType.RemoveDown:
                        // Vertical mirror. With top 0.1 and bottom 0.5, a point at 0.1 goes to
                        // 0.5.
                        var minimalTopDistance = newVerticalRelative - minimalVerticalRelative;
                        newVerticalRelative = maximalVerticalRelative - minimalTopDistance;
                        break;
                    default:
                        // The throw happens on the first point before any assignment, so no point
                        // has moved.
                        throw new NotSupportedException(moveType.ToString());
                }


                // Clamping keeps points inside 0..1. A point at 0.995 moved right stops at 1, so
                // moves at the edge can squeeze spacing.
                newHorizontalRelative = Math.Clamp(newHorizontalRelative, 0, 1);
                ledPoint.HorizontalRelativeCenter = newHorizontalRelative;

                newVerticalRelative = Math.Clamp(newVerticalRelative, 0, 1);
                ledPoint.VerticalRelativeCenter = newVerticalRelative;
            }
        }



        /// <summary>
        /// Returns the point with the smallest horizontal value. OrderBy is stable, so ties keep
        /// input order. Empty input throws InvalidOperationException.
        /// </summary>
        public ILedPoint GetLeftPoint(IEnumerable<ILedPoint> ledPoints)
        {
            Guard.IsNotNull(ledPoints, nameof(ledPoints));

            var ledPoint = ledPoints
                .OrderBy(l => l.HorizontalRelativeCenter)
                .FirstOrDefault();

            if (ledPoint == null)
                throw new InvalidOperationException(nameof(GetLeftPoint));

            return ledPoint;
        }

        /// <summary>
        /// Returns the largest horizontal value. Among ties, the last one in input order wins.
        /// </summary>
        public ILedPoint GetRightPoint(IEnumerable<ILedPoint> ledPoints)
        {
            Guard.IsNotNull(ledPoints, nameof(ledPoints));

            var ledPoint = ledPoints
                .OrderBy(l => l.HorizontalRelativeCenter)
                .LastOrDefault();

            if (ledPoint == null)
                throw new InvalidOperationException(nameof(GetRightPoint));

            return ledPoint;
        }

        /// <summary>
        /// Top means the smallest vertical value, matching Up decreasing it.
        /// </summary>
        public ILedPoint GetTopPoint(IEnumerable<ILedPoint> ledPoints)
        {
            Guard.IsNotNull(ledPoints, nameof(ledPoints));

            var ledPoint = ledPoints
                .OrderBy(l => l.VerticalRelativeCenter)
                .FirstOrDefault();

            if (ledPoint == null)
                throw new InvalidOperationException(nameof(GetTopPoint));

            return ledPoint;
        }

        public ILedPoint GetBottomPoint(IEnumerable<ILedPoint> ledPoints)
        {
            Guard.IsNotNull(ledPoints, nameof(ledPoints));

            var ledPoint = ledPoints
                .OrderBy(l => l.VerticalRelativeCenter)
                .LastOrDefault();

            if (ledPoint == null)
                throw new InvalidOperationException(nameof(GetBottomPoint));

            return ledPoint;
        }



        /// <summary>
        /// Returns left, top, right, bottom, which InternalMove reads as min horizontal, min
        /// vertical, max horizontal, max vertical. Each of the four lookups sorts the sequence
        /// again and throws if it is empty.
        /// </summary>
        public (double, double, double, double) GetRectangleForPoints(IEnumerable<ILedPoint> ledPoints)
        {
            Guard.IsNotNull(ledPoints, nameof(ledPoints));

            var leftPoint = selfAssistant.GetLeftPoint(ledPoints);
            var topPoint = selfAssistant.GetTopPoint(ledPoints);
            var rightPoint = selfAssistant.GetRightPoint(ledPoints);
            var bottomPoint = selfAssistant.GetBottomPoint(ledPoints);

            return (
                leftPoint.HorizontalRelativeCenter,
                topPoint.VerticalRelativeCenter,
                rightPoint.HorizontalRelativeCenter,
                bottomPoint.VerticalRelativeCenter);
        }



        public ILedPoint[] PointsToMove
        {
            // Locked points are excluded, and each read builds a new array.
            get => pointsToMove
                .Where(p => p.IsLocked == false).ToArray();
        }



        public void Move(RelativeMovePositionDescription newState)
        {
            Guard.IsNotNull(newState, nameof(newState));

            // The move runs before the state is stored, so if the move type throws, LastState
            // keeps its previous value.
            InternalMove(newState.Move);

            lastState = newState;
        }



        public RelativeMovePositionDescription LastState
        {
            get => lastState;
            private set => lastState = value;
        }

        public RelativeMovePositionDescription StartState => startState;
    }
}
