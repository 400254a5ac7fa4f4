using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.LedMapping;

namespace RALBENOR.Utils.LedMapping.Arrange
{
    /// <summary>
    /// Places unlocked LED points evenly on a circle in relative canvas coordinates.
    /// </summary>
    public sealed class CircleArranger
        : ICircleArranger
    {
        /// <summary>
        /// The self arrange LED mapping assistant.
        /// </summary>
        private readonly ICircleArranger _circleArranger;

        /// <summary>
        /// The selected led points
        /// </summary>
        private ILedPoint[] _selectedLedPoints = [];

        /// <summary>
        /// The ratio
        /// </summary>
        private double _ratio = 1;

        /// <summary>
        /// The arrange scene description state
        /// </summary>
        private CirclePositionDescription _lastState = new();

        /// <summary>
        /// The start state
        /// </summary>
        private readonly CirclePositionDescription _startState = new()
        {
            RelativeCenterX = 0.5,
            RelativeCenterY = 0.5,
            RelativeRadius = 0.5,
            RotateAngle = 0,
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="CircleArranger"/> class.
        /// </summary>
        /// <param name="selfAssistant">The self assistant.</param>
        public CircleArranger(ICircleArranger? selfAssistant = null)
        {
            // An injected arranger can supply the start state and the move logic. Otherwise this
            // instance does both.
            _circleArranger = selfAssistant ?? this;
        }

        /// <summary>
        /// Arranges the specified points regarding the specified width and height.
        /// </summary>
        /// <param name="points">The points to arrange.</param>
        /// <param name="canvasWidth">The canvas width.</param>
        /// <param name="canvasHeight">The canvas height.</param>
        public void Arrange(IEnumerable<ILedPoint> points, double canvasWidth, double canvasHeight)
        {
            // To be sure that an init walue has been sent ... Just in case ...
            _selectedLedPoints = points.ToArray() ?? [];
            // A zero height gives an infinite or NaN ratio, which then spreads into every computed
            // X position.
            _ratio = canvasWidth / canvasHeight;
            var newState = _circleArranger.StartState;
            // LastState is set before the move, and Move sets it again.
            LastState = newState;
            _circleArranger.Move(newState);
        }

        /// <summary>
        /// Gets the last state.
        /// </summary>
        /// <value>
        /// The last state.
        /// </value>
        public CirclePositionDescription LastState
        {
            get
            {
                return _lastState;
            }
            private set
            {
                _lastState = value;
            }
        }

        /// <summary>
        /// Gets the start state.
        /// </summary>
        /// <value>
        /// The start state.
        /// </value>
        public CirclePositionDescription StartState => _startState;

        /// <summary>
        /// Gets the points to move.
        /// </summary>
        /// <value>
        /// The points to move.
        /// </value>
        public ILedPoint[] PointsToMove => _selectedLedPoints.Where(a => a.IsLocked == false).ToArray();

        /// <summary>
        /// Applies the specified new state to the selected led points of the specified canvas.
        /// </summary>
        /// <param name="newState">The new state.</param>
        public void Move(CirclePositionDescription newState)
        {
            Guard.IsNotNull(newState);

            //  x = Cx + r * cos(a)
            //  y = Cy + r * sin(a)
            var selectedLedPoints = PointsToMove;
            var numberOfPoint = selectedLedPoints.Length;
            // With no unlocked points this divides by zero, but the loop does not run, so nothing
            // moves. Four points give steps of 90 degrees.
            var stepAngle = 360d / numberOfPoint;
            // The relative radius is scaled by 0.2875. At the start radius of 0.5 this gives
            // 0.14375 of the canvas height.
            var radius = 0.2875 * newState.RelativeRadius;
            for (var i = 0; i < numberOfPoint; i++)
            {
                var ledPoint = selectedLedPoints[i];

                // The angle is in degrees, with the rotation added, then converted to radians. For
                // i = 1 of 4 with rotation 0 it is 90°, which is π/2.
                var angleInRadians = ((i * stepAngle) + newState.RotateAngle) * System.Math.PI / 180; // converting in radiant
                var cos = System.Math.Cos(angleInRadians);
                var sin = System.Math.Sin(angleInRadians);
                // X is divided by the width-to-height ratio so the circle stays round on a canvas
                // that is not square. On a 2:1 canvas the horizontal offset is halved.
                var horizontalRelativeRadius = newState.RelativeCenterX + (cos * radius / _ratio);
                var verticalRelativeRadius = newState.RelativeCenterY + (sin * radius);
                ledPoint.HorizontalRelativeCenter = horizontalRelativeRadius;
                ledPoint.VerticalRelativeCenter = verticalRelativeRadius;
            }

            LastState = newState;
        }
    }
}
