using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>Resolves and freezes the visualiser scene into the immutable snapshot.</summary>
public static class VisualiserStage
{
    /// <summary>The resting heading: a fixture with no aim or tilt standing on its floor.</summary>
    private const float Level = 0;

    /// <summary>
    ///     The pose of a fixture on the auto rig: its mount point seated at the truss's hang point for its mount, unturned
    ///     and untilted.
    /// </summary>
    /// <param name="autoHangPoint">Where the auto rig hangs the fixture.</param>
    /// <param name="truss">The effective truss.</param>
    /// <param name="hanging">The hanging fixture.</param>
    public static RigPlacement Auto(Vector3 autoHangPoint, TrussModel truss, FixtureHanging hanging)
        => new RigPlacement(autoHangPoint + truss.HangFor(hanging.Mount) - hanging.MountPoint, Level, false,
            new StageMount(autoHangPoint, Level, hanging.Mount, false), Level, hanging.LengthAt(null), false, null);

    /// <summary>
    ///     A fixture's pose where it is patched: hung from a pipe at its spot, stood on the floor, bolted onto its truss,
    ///     or otherwise stood on the floor or on top of its deck.
    /// </summary>
    /// <param name="spot">The spotlight.</param>
    /// <param name="blocks">The patchable scene block set.</param>
    /// <param name="truss">The effective truss.</param>
    /// <param name="hanging">The hanging fixture.</param>
    public static RigPlacement Resolve(FixtureSpot spot, BlockSet blocks, TrussModel? truss, FixtureHanging hanging)
    {
        BlockMount Socket = spot.Mount;
        float Point;
        float Heading;
        float Base;
        float Floor;
        float Dimming;
        // A pipe or floor socket only takes its own branch with a fully finite position; a
        // non-finite one falls through to the truss check and then to the floor.
        if (Socket.Kind == BlockKind.Pipe && AtStage(spot.Position))
        {
            // A pipe hangs the fixture from the spot itself, its mount point turned with the body.
            Dimming = Normalise(spot.RotationDegrees);
            // The hang point is the spot itself, so the body is offset back by the mount point
            // turned through the same heading; an unturned mount point would drift off the pipe
            // once the fixture is rotated.
            return new RigPlacement(spot.Position - SpinBy(hanging.MountPoint, Dimming), Dimming, false, new StageMount(spot.Position, Dimming, hanging.Mount, false), TiltFor(spot.TiltDegrees, hanging), hanging.LengthAt(spot), true, null);
        }

        if (Socket.Kind == BlockKind.Floor && AtStage(spot.Position))
        {
            // Stood on the floor, the fixture is raised by its top so it rests on Y = 0 rather
            // than sinking into it.
            return new RigPlacement(spot.Position + new Vector3(0, hanging.Top, 0), Normalise(spot.RotationDegrees), true, null, TiltFor(spot.TiltDegrees, hanging), hanging.LengthAt(spot), true, null);
        }

        // A spot patched onto an existing truss member is bolted onto it; anything else falls through to the floor.
        var BracketAiming = TrussHeadingOf(spot, blocks);
        if (BracketAiming.HasValue)
        {
            Heading = BracketAiming.Value;
            // A truss socket with an index in range reads its hang point from the member at the
            // socket's offset; any other socket whose heading still resolved uses the spot's own
            // position.
            return AtTruss(Socket.Kind == BlockKind.Truss ? blocks.Truss[Socket.Index].PointAt(Socket.Offset) : spot.Position, Heading, spot, truss, hanging);
        }

        // Stood on the floor, or on top of the deck it is patched onto; a non-finite position falls back to the origin.
        Floor = Socket.Kind is BlockKind.Deck && (uint)Socket.Index < (uint)blocks.Decks.Length
            ? blocks.Decks[Socket.Index].DrawnHeight
            : 0f;
        Base = float.IsFinite(spot.Position.X) ? spot.Position.X : 0;
        Point = float.IsFinite(spot.Position.Z) ? spot.Position.Z : 0;

        return new RigPlacement(new Vector3(Base, Floor + hanging.Top, Point), Normalise(spot.RotationDegrees), true, null, TiltFor(spot.TiltDegrees, hanging), hanging.LengthAt(spot), false, null);
    }

    /// <summary>Whether a position is finite and so names a reachable stage place.</summary>
    private static bool AtStage(Vector3 At) => float.IsFinite(At.X) && float.IsFinite(At.Y) && float.IsFinite(At.Z);

    /// <summary>The head's tilt, held at the reset heading when the bracket does not turn in the first place.</summary>
    private static float TiltFor(float Tilt, FixtureHanging Hanging) => Hanging.HasBracket ? Normalise(Tilt) : Level;

    /// <summary>
    ///     The heading of the truss member a fixture is patched onto; the resting heading for no spot, <c>null</c> when
    ///     its socket is no existing truss member.
    /// </summary>
    public static float? TrussHeadingOf(FixtureSpot? spot, BlockSet blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        // With no spot there is nothing to be patched onto, so the resting heading is returned
        // rather than null.
        if (spot is not { } Spot)
            return Level;
        var Socket = Spot.Mount;
        // The unsigned compare rejects both negative and out-of-range indices in one test, giving
        // null instead of an exception.
        if (Socket.Kind == BlockKind.Truss && (uint)Socket.Index < (uint)blocks.Truss.Length)
            return blocks.Truss[Socket.Index].HeadingDegrees;
        return null;
    }

    /// <summary>
    ///     The placement where it is bolted onto the truss member at <paramref name="At"/> with <paramref name="Heading"/>:
    ///     its body's heading snapped to quarter turns where the fixture needs it, the clamp's heading held by the
    ///     spotlight's clamp, mirrored when the fixture stands on the bar.
    /// </summary>
    private static RigPlacement AtTruss(Vector3 At, float Heading, FixtureSpot Spot, TrussModel? Truss, FixtureHanging Hanging)
    {
        var Body = Normalise(Spot.RotationDegrees);
        if (Hanging.TurnsInQuarterTurns)
            Body = MoverFacings.Nearest(Body, Heading);
        var Standing = Spot.Mount.Standing;
        var Held = TrussClamp.HeadingOf(TrussClamp.Of(Spot.Clamp, Heading, Body), Heading);
        // Truss is dereferenced here, so a fixture reaching the truss branch needs a non-null
        // truss; the truss hang point turns with the clamp's held heading, while the mount point
        // turns with the body.
        var HangPoint = At + SpinBy(Mirror(Truss!.HangFor(Hanging.Mount), Standing), Held);
        return new RigPlacement(HangPoint - SpinBy(Mirror(Hanging.MountPoint, Standing), Body), Body, Standing, new StageMount(At, Held, Hanging.Mount, Standing), TiltFor(Spot.TiltDegrees, Hanging), Hanging.LengthAt(Spot), false, null);
    }

    /// <summary>The local point mirrored across X and Y for a standing fixture; unmoved otherwise.</summary>
    private static Vector3 Mirror(Vector3 Local, bool Standing) => Standing ? new Vector3(-Local.X, -Local.Y, Local.Z) : Local;

    /// <summary>The fixture frame's anchor carried through the head's pan: a heading of 0 is the unturned rig.</summary>
    private static Vector3 SpinBy(Vector3 Local, float HeadingDegrees)
        => HeadingDegrees == Level ? Local : Vector3.TransformNormal(Local, Matrix4x4.CreateRotationY(HeadingDegrees * MathF.PI / 180.0f));

    /// <summary>The angle itself when finite; the resting heading otherwise.</summary>
    private static float Normalise(float Degrees)
    {
        var Degrees2 = Degrees;
        if (float.IsFinite(Degrees2))
        {
            return Degrees2;
        }

        return Level;
    }

    /// <summary>
    ///     The scene set the truss blocks and the placed fixtures freeze into: every placement's mount, and a framing radius
    ///     covering every hang point, truss end, deck and floor.
    /// </summary>
    /// <param name="blocks">The patchable scene block set.</param>
    /// <param name="models">The library's model pack.</param>
    /// <param name="auto">The auto rig's placements.</param>
    /// <param name="placed">Every other rig entry's placement.</param>
    public static StageSet Build(BlockSet blocks, BlockModels models, ReadOnlySpan<RigPlacement> auto, ReadOnlySpan<RigPlacement> placed)
    {
        // Capacity covers every placement; floating or mountless ones are skipped, so the final
        // count can be smaller.
        var Mounts = ImmutableArray.CreateBuilder<StageMount>(auto.Length + placed.Length);

        foreach (var Placement in auto)
        {
            if (Placement.Mount is { } Mount)
            {
                Mounts.Add(Mount);
            }
        }

        // A floating entry anchors no mount of its own.
        foreach (var Placement in placed)
        {
            if (Placement.Mount is { } Mount && !Placement.Floating)
            {
                Mounts.Add(Mount);
            }
        }

        // The largest finite distance off centre of anything on stage.
        var Radius = 0f;

        // Only the placed entries widen the radius; auto rig hang points are not counted.
        foreach (var Placement in placed)
            Radius = Finite(Radius, Placement.HangPoint.X, Placement.HangPoint.Z);

        foreach (var Span in blocks.Truss)
            Radius = Finite(Finite(Radius, Span.Start.X, Span.Start.Z), Span.End.X, Span.End.Z);

        foreach (var Deck in blocks.Decks)
            Radius = Within(Radius, Deck.Frame, Deck.DrawnSize);

        foreach (var Floor in blocks.Floors)
            Radius = Within(Radius, Floor.Frame, Floor.DrawnSize);

        // The framing radius never drops below the stage radius; otherwise it is the widest extent
        // plus the truss sizing margin, so an empty scene gets exactly the stage radius.
        return new StageSet(blocks.Truss, Mounts.ToImmutable(), MathF.Max(LegacySceneGeometry.StageRadius, Radius + LegacySceneGeometry.TrussSizing))
        {
            Decks = blocks.Decks,
            Floors = blocks.Floors,
            Models = models,
        };
    }

    /// <summary>
    ///     The largest finite distance out along X or Z of any of the four corners of a block's footprint placed by its
    ///     frame, never below <paramref name="From"/>.
    /// </summary>
    private static float Within(float From, Matrix4x4 Frame, Vector2 DrawnSize)
    {
        for (var Corner = 0; Corner < 4; Corner += 1)
        {
            // One sign pair per corner of the footprint.
            var OnStage = Vector3.Transform(new Vector3((Corner & 1) == 0 ? -DrawnSize.X / 2f : DrawnSize.X / 2f, 0, (Corner & 2) == 0 ? -DrawnSize.Y / 2f : DrawnSize.Y / 2f), Frame);
            From = Finite(From, OnStage.X, OnStage.Z);
        }

        return From;
    }

    /// <summary>
    ///     The larger of the radius so far and a point's distance out along X or Z; a point with a non-finite coordinate
    ///     leaves the radius unchanged.
    /// </summary>
    private static float Finite(float First, float X, float Z)
        => !float.IsFinite(X) || !float.IsFinite(Z) ? First : MathF.Max(First, MathF.Max(MathF.Abs(X), MathF.Abs(Z)));
}
