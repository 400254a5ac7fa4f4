using System.Numerics;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Rendering.Stage.Profiles;
using RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// Render-ready projection of one rigged fixture for the visualiser layers:
/// identity, geometry and rotation inputs joined with its
/// <see cref="FixturePlacement"/> row.
/// </summary>
internal readonly record struct RiggedFixture(
    Guid Id,
    string Name,
    bool HasBracket,
    Vector3 AutoHangPoint,
    bool IsMovingHead = false,
    float? HungFrom = null,
    float? DefaultLength = null,
    string TypeKey = "",
    FixtureKind? AutoKind = null,
    bool IsTape = false,
    FixturePlacement Unplaced = null!,
    float? AutoBeamDegrees = null,
    float Height = 0f)
{
    /// <summary>Rotation about the facing normal in quarter turns.
    /// <c>null</c> for non-movers → no rotation.</summary>
    public float? QuarterTurnsOf => !IsMovingHead ? null : HungFrom;

    /// <summary>True when no default length is set.</summary>
    public bool HasSize => !DefaultLength.HasValue;

    /// <summary>Snaps <paramref name="facing"/> to the nearest mover facing for
    /// this fixture's quarter turns; unchanged when there are none.</summary>
    public float NearestFacing(float facing)
    {
        // Null both for non-movers and for movers without HungFrom; in either case the facing
        // passes through unsnapped.
        if (QuarterTurnsOf is not { } quarterTurns)
            return facing;
        // For movers, HungFrom is used as the quarter-turn count, so the result depends only on
        // the facing and that count.
        return MoverFacings.Nearest(facing, quarterTurns);
    }
}
