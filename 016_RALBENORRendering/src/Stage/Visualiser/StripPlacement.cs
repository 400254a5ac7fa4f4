using System;
using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>
/// Maps a strip landing to its <see cref="FixturePlacement"/> and a persisted
/// placement to its <see cref="RigPlacement"/>.
/// </summary>
public static class StripPlacement
{
    public const float FaceGap = 0.0005f;

    /// <summary>
    /// Pi over 180, so dividing by it turns radians into degrees.
    /// </summary>
    const float DegreesToRadians = 0.017453292f;

    /// <summary>A strip's orientation: turned about Y, tilted about X, then spun about Y by its yaw.</summary>
    public static Quaternion Orientation(float yawDegrees, float pitchDegrees, float turnDegrees) => Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationY(-Angle(turnDegrees) * DegreesToRadians) * Matrix4x4.CreateRotationX(-(90 + Tilt(pitchDegrees)) * DegreesToRadians) * Matrix4x4.CreateRotationY(Angle(yawDegrees) * DegreesToRadians)));

    /// <summary>Unit direction a strip faces, derived from its yaw and pitch.</summary>
    public static Vector3 Facing(float yawDegrees, float pitchDegrees) => Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitY, Matrix4x4.CreateRotationX(-(90 + Tilt(pitchDegrees)) * DegreesToRadians) * Matrix4x4.CreateRotationY(Angle(yawDegrees) * DegreesToRadians)));

    /// <summary>
    /// The yaw and pitch that face along <paramref name="normal"/>.
    /// </summary>
    /// <param name="normal">
    /// The face's outward normal. Zero returns <c>(0, 0)</c>; for a near-vertical
    /// normal <paramref name="yawWhenLevel"/> is kept and the pitch rounded.
    /// </param>
    /// <returns>Yaw then pitch degrees.</returns>
    public static (float Yaw, float Pitch) FacingOf(Vector3 normal, float yawWhenLevel = 0f)
    {
        // A zero or non-finite normal gives a level facing rather than NaN angles.
        if (!(normal.LengthSquared() > 1e-12f)) return (0f, 0f);

        var face = Vector3.Normalize(normal);
        var pitch = MathF.Asin(Math.Clamp(face.Y, -1f, 1f)) / DegreesToRadians;
        // Near vertical, atan2 of tiny X and Z would swing the yaw, so the given yaw is kept; for
        // example normal (0, 1, 0) gives pitch 90.
        if (new Vector2(face.X, face.Z).Length() < PlanAngle.Tolerance) return (PlanAngle.Wrap(yawWhenLevel), MathF.Round(pitch));

        return (PlanAngle.Wrap(MathF.Atan2(face.X, face.Z) / DegreesToRadians), pitch);
    }

    /// <summary>
    /// Resolves one fixture's live placement from its persisted
    /// <see cref="RALBENOR.Data.Models.State.Visualiser.FixturePlacement"/> and the
    /// rig's <see cref="BlockSet"/>. <paramref name="autoPoint"/> is used when a
    /// fixture has no placement at all; a mount that no longer resolves puts the
    /// fixture on the floor at its stored position.
    /// </summary>
    public static RigPlacement Resolve(
        FixturePlacement? placement,
        BlockSet blocks,
        Vector3 autoPoint,
        float trussCrossHalf,
        float? lengthMetres)
    {
        // Blocks are needed for truss and deck lookups in the mount branches below.
        ArgumentNullException.ThrowIfNull(blocks, nameof(blocks));

        if (placement is null)
            return Live(
                autoPoint + Facing(0f, 0f) * trussCrossHalf,
                0f, 0f, 0f,
                lengthMetres,
                orientationTransfers: false);

        var rotation = Angle(placement.RotationDegrees);
        var tilt = Tilt(placement.TiltDegrees);
        var turn = Angle(placement.TurnDegrees);
        // Non-finite angles and coordinates are read as zero so a damaged record still resolves.
        var translation = NonFinite(placement.Position);

        switch (placement.Mount)
        {
            case FixtureMount.OnTruss onTruss:
            {
                var index = blocks.TrussIndexOf(onTruss.TrussId);
                // A truss that is gone falls to the floor fallback below.
                if (index < 0) break;

                var block = blocks.Truss[index];
                var offset = Angle(onTruss.Offset);
                var anchor = block.PointAt(offset) + Facing(rotation, tilt) * trussCrossHalf;

                return Live(anchor, rotation, tilt, turn, lengthMetres, orientationTransfers: false);
            }

            case FixtureMount.OnRig:
            {
                var anchor = translation;
                // Rig-mounted fixtures hang at a height of five metres whatever Y was stored.
                anchor.Y = 5f;

                return Live(
                    anchor + Facing(rotation, tilt) * trussCrossHalf,
                    rotation, tilt, turn,
                    lengthMetres,
                    orientationTransfers: false);
            }

            case FixtureMount.OnDeck onDeck:
            {
                if (blocks.DeckIndexOf(onDeck.DeckId) < 0) break;

                return Live(
                    translation,
                    rotation, tilt, turn,
                    lengthMetres,
                    orientationTransfers: false);
            }

            // Only free mounts carry orientationTransfers as true.
            case FixtureMount.FreeMount:
                return Live(
                    translation,
                    rotation, tilt, turn,
                    lengthMetres,
                    orientationTransfers: true);

            case FixtureMount.FloorMount:
            {
                var footprint = translation;
                footprint.Y = 0f;

                return Live(
                    footprint,
                    rotation, tilt, turn,
                    lengthMetres,
                    orientationTransfers: false);
            }
        }

        var fallback = translation;
        fallback.Y = 0f;

        // The fallback uses a pitch of 90, ignoring the stored tilt.
        return Live(fallback, rotation, 90f, turn, lengthMetres, orientationTransfers: false);
    }

    /// <summary>
    /// The persisted identity for a <see cref="StripLanding"/>, relative to the current rig's
    /// blocks. A landing whose block is not in the list is stored as a free mount.
    /// </summary>
    public static FixturePlacement ToPlacement(Guid fixtureId, StripLanding landing, BlockSet blocks, float? lengthMetres, StripShape? shape, bool locked = false)
    {
        ArgumentNullException.ThrowIfNull(blocks, nameof(blocks));

        var mount = landing.Mount;
        (float yaw, float tilt, float turn) = (landing.YawDegrees, landing.PitchDegrees, landing.TurnDegrees);

        // The unsigned cast rejects negative indices as well as indices past the end with one
        // compare.
        if (mount.Kind == BlockMountKind.Truss && (uint)mount.Index < (uint)blocks.Truss.Length)
            return ToPlacement(blocks.Truss[mount.Index].PointAt(mount.Offset), new FixtureMount.OnTruss(blocks.TrussIds[mount.Index], mount.Offset, false), fixtureId, yaw, tilt, turn, lengthMetres, locked, shape);

        if (mount.Kind == BlockMountKind.Deck && (uint)mount.Index < (uint)blocks.Decks.Length)
            return ToPlacement(landing.Anchor, new FixtureMount.OnDeck(blocks.DeckIds[mount.Index]), fixtureId, yaw, tilt, turn, lengthMetres, locked, shape);

        // Any kind other than truss, deck or floor, including a truss or deck whose index is out
        // of range, is kept as a free mount at the landing anchor.
        if (mount.Kind != BlockMountKind.Floor)
            return ToPlacement(landing.Anchor, FixtureMount.Free, fixtureId, yaw, tilt, turn, lengthMetres, locked, shape);

        var floor = landing.Anchor;
        floor.Y = 0f;
        return ToPlacement(floor, FixtureMount.Floor, fixtureId, yaw, tilt, turn, lengthMetres, locked, shape);
    }

    /// <summary>
    /// How many metres the model reaches below its origin, given its orientation.
    /// Zero when nothing of the model lies below the origin.
    /// </summary>
    public static float ReachBelow(FixtureModel model, Quaternion orientation)
    {
        ArgumentNullException.ThrowIfNull(model, nameof(model));

        var matrix = Matrix4x4.CreateFromQuaternion(orientation);
        // Starting at zero keeps the result from going negative when the whole model lies above
        // the origin.
        var conduit = 0f;

        foreach (var part in model.DrawBatches)
        {
            // Yoke parts are lowered by the yoke drop before being rotated, so they count from
            // where they hang.
            var offset = part.Joint == FixtureJoint.Yoke ? new Vector3(0f, -model.YokeDrop, 0f) : Vector3.Zero;
            foreach (var position in part.Mesh.Positions)
                conduit = MathF.Min(conduit, Vector3.Transform(position + offset, matrix).Y);
        }

        return -conduit;
    }

    static RigPlacement Live(Vector3 anchor, float yawDegrees, float pitchDegrees, float turnDegrees, float? length, bool orientationTransfers) =>
        new(anchor, yawDegrees, false, null, 0f, length, orientationTransfers, Orientation(yawDegrees, pitchDegrees, turnDegrees));

    static float Tilt(float degrees) => Math.Clamp(Angle(degrees), -90f, 90f);

    static float Angle(float degrees) => float.IsFinite(degrees) ? degrees : 0f;

    static Vector3 NonFinite(Vector3 position) => new(Angle(position.X), Angle(position.Y), Angle(position.Z));

    static FixturePlacement ToPlacement(Vector3 position, FixtureMount mount, Guid fixtureId, float yaw, float tilt, float turn, float? length, bool locked, StripShape? shape)
        => new(fixtureId, position, yaw, mount, tilt, null, length, locked, turn, shape, null);
}
