using System;
using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>One shared plane for ruling and projecting the stage grid.</summary>
public static class StageGrid
{
    /// <summary>Plane spacing, in metres.</summary>
    public const float Spacing = 0.5f;

    /// <summary>Metres of slack the grid keeps past the scene's farthest extent.</summary>
    public const float Clearance = 1f;

    /// <returns>
    /// The plane's ruling direction and the distance along it at which the grid
    /// starts — <see cref="Clearance" /> past the farthest placed fixture reach,
    /// truss end, mount, deck or floor along the horizontal view direction; or the
    /// vertical axis at zero when the view looks mostly up or down.
    /// </returns>
    public static (Vector3 Direction, float StartDistance) Plane(
        StageScene scene, Vector3 viewDirection)
    {
        ArgumentNullException.ThrowIfNull(scene);
        Vector3 viewWeight = Vector3.Abs(viewDirection);
        // When the view is mostly vertical, the grid is the horizontal plane at height 0, whatever
        // the scene holds.
        if (viewWeight.Y >= viewWeight.X && viewWeight.Y >= viewWeight.Z)
            return (Vector3.UnitY, 0);
        Vector3 axis = viewWeight.X > viewWeight.Z ? Vector3.UnitX : Vector3.UnitZ;
        // The sign follows the view, so extents are measured ahead in the direction the camera
        // looks.
        Vector3 horizontal = Vector3.Dot(viewDirection, axis) >= 0 ? axis : -axis;
        // Starting at -infinity lets any finite value win. Grow skips NaN and infinite values.
        const float DefaultMaximum = float.NegativeInfinity;
        float extent = DefaultMaximum;
        foreach (StageFixture fixture in Stored(scene.Fixtures))
        {
            (Vector3 origin, Vector3 rig) = RALBENOR.Rendering.Stage.Visualiser.OrbitCamera.ReachOf(fixture.Rig);
            extent = Grow(extent, MathF.Max(
                Vector3.Dot(origin, horizontal), Vector3.Dot(rig, horizontal)));
        }
        StageSet set = scene.Set;
        foreach (TrussBlock truss in Stored(set.Truss))
            extent = Grow(extent, MathF.Max(
                Vector3.Dot(truss.Start, horizontal), Vector3.Dot(truss.End, horizontal)));
        foreach (StageMount mount in Stored(set.Mounts))
            extent = Grow(extent, Vector3.Dot(mount.Point, horizontal));
        foreach (DeckBlock deck in Stored(set.Decks))
            extent = Grow(extent, Vector3.Dot(
                new Vector3(deck.Centre.X, 0, deck.Centre.Y), horizontal) +
                deck.DrawnSize.Length() / 2);
        foreach (FloorBlock floor in Stored(set.Floors))
            extent = Grow(extent, Vector3.Dot(
                new Vector3(floor.Centre.X, 0, floor.Centre.Y), horizontal) +
                floor.DrawnSize.Length() / 2);
        // A scene with nothing in it gives 0, so the grid starts at Clearance (1 m).
        float finite = float.IsFinite(extent) ? extent : 0;
        // The dot carries the sign of the view direction. An extent of 4 while looking along -X
        // gives a start distance of -5 along +X.
        return (axis, Vector3.Dot(horizontal * (finite + Clearance), axis));
    }

    private static float Grow(float extent, float value) =>
        float.IsFinite(value) && value > extent ? value : extent;

    /// <summary>
    /// A default (uninitialised) array is treated as empty rather than throwing during enumeration.
    /// </summary>
    private static ImmutableArray<T> Stored<T>(ImmutableArray<T> array) =>
        array.IsDefault ? [] : array;
}
