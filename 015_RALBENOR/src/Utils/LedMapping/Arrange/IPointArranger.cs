using System.Collections.Generic;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Utils.LedMapping.Arrange;

/// <summary>
/// Lays LED points out on the canvas in one shape. <see cref="Arrange"/> takes the points and puts
/// them in the shape's start state; <see cref="Move"/> re-lays the unlocked points for a new state.
/// </summary>
public interface IPointArranger<TState>
{
    void Arrange(IEnumerable<ILedPoint> points, double canvasWidth, double canvasHeight);

    /// <summary>The arranged points that are not locked.</summary>
    ILedPoint[] PointsToMove { get; }

    void Move(TState newState);

    TState LastState { get; }

    TState StartState { get; }
}
