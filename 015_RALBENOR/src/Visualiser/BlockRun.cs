using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Rendering.Stage;

namespace RALBENOR.Visualiser;

// Works out where the next copy of a block lands in a run. A single copy is placed flush against
// the previous block along that block's heading. A whole selection is shifted along x past the
// blocks it runs on. Nothing handed in is changed; new blocks are returned.
public static class BlockRun
{
    /// <summary>
    /// A block's place in plan: its kind, its centre, its heading and how far it reaches from the
    /// centre along that heading.
    /// </summary>
    public readonly record struct Footing(BlockKind Kind, Vector2 Centre, float HeadingDegrees, float HalfLength)
    {
        // Which kind of block this footing came off
        public BlockKind Kind { get; init; } = Kind;

        // Middle of the block in plan
        public Vector2 Centre { get; init; } = Centre;

        // Heading of the block in plan
        public float HeadingDegrees { get; init; } = HeadingDegrees;

        // How far the block reaches from its centre along its heading
        public float HalfLength { get; init; } = HalfLength;
    }

    // The footing of a copied block: a truss from its two ends, a deck or a floor from its centre,
    // its wrapped rotation and half its width
    public static Footing Of(CopiedBlock block)
    {
        switch (block)
        {
            case CopiedBlock.Truss truss:
            {
                TrussPiece piece = truss.Piece;
                return new Footing(
                    BlockKind.Truss,
                    Plan((piece.Start + piece.End) / 2f),
                    Heading(piece),
                    Across(piece) / 2f);
            }

            case CopiedBlock.Deck deck:
            {
                StageDeck stageDeck = deck.Block;
                // The half length uses Size.X only, so width is taken to lie along the heading.
                return new Footing(BlockKind.Deck, stageDeck.Centre, PlanAngle.Wrap(stageDeck.RotationDegrees), stageDeck.Size.X / 2f);
            }

            case CopiedBlock.Floor floor:
            {
                StageFloor stageFloor = floor.Block;
                return new Footing(BlockKind.Floor, stageFloor.Centre, PlanAngle.Wrap(stageFloor.RotationDegrees), stageFloor.Size.X / 2f);
            }

            default:
                throw new ArgumentOutOfRangeException(nameof(block));
        }
    }

    /// <summary>
    /// Places one copy flush past the footing along its heading, with a new id and unlocked. Height
    /// and size stay as they were.
    /// </summary>
    public static CopiedBlock Next(CopiedBlock copied, Footing after, Guid id)
    {
        ArgumentNullException.ThrowIfNull(copied);
        // Footing and copy must be the same kind, since the old block's reach is measured the way
        // its own kind is.
        if (after.Kind != copied.Kind)
        {
            throw new ArgumentException($"A {copied.Kind} goes only against a {copied.Kind}, not a {after.Kind}.", nameof(after));
        }

        // The direction comes from the old block's heading, not the copy's, so the copy runs on
        // along the line it was placed against.
        Vector2 away = Unit(after.HeadingDegrees);
        switch (copied)
        {
            case CopiedBlock.Truss truss:
            {
                TrussPiece piece = truss.Piece;
                float copiedHeading = Heading(piece);
                float halfLength = Across(piece) / 2f;

                // The new piece's middle: past the old one's end by the new piece's half length,
                // squashed by how far its heading turns from the old one's
                Vector2 middle = Rest(after, away, halfLength * MathF.Abs(Cos(copiedHeading - after.HeadingDegrees)));

                // The new piece's ends, each half its length from its middle along its own heading
                Vector2 half = Unit(copiedHeading) * halfLength;
                return new CopiedBlock.Truss(piece with
                {
                    Id = id,
                    Locked = false,
                    Start = new Vector3(middle.X - half.X, piece.Start.Y, middle.Y - half.Y),
                    End = new Vector3(middle.X + half.X, piece.End.Y, middle.Y + half.Y),
                });
            }

            case CopiedBlock.Deck deck:
            {
                StageDeck block = deck.Block;
                return new CopiedBlock.Deck(block with
                {
                    Id = id,
                    Locked = false,
                    Centre = Rest(after, away, Across(block.Size, block.RotationDegrees, after.HeadingDegrees)),
                });
            }

            case CopiedBlock.Floor floor:
            {
                StageFloor block = floor.Block;
                return new CopiedBlock.Floor(block with
                {
                    Id = id,
                    Locked = false,
                    Centre = Rest(after, away, Across(block.Size, block.RotationDegrees, after.HeadingDegrees)),
                });
            }

            default:
                throw new ArgumentOutOfRangeException(nameof(copied));
        }
    }

    /// <summary>
    /// One copy of every block of a selection, all shifted along x by the same step: from the
    /// lowest bound of the selection to the highest bound of <paramref name="runsOn"/>, or of
    /// <paramref name="copied"/> itself when <paramref name="runsOn"/> is empty. Each copy gets a
    /// new id and is unlocked.
    /// </summary>
    public static ImmutableArray<CopiedBlock> NextGroup(
        IReadOnlyList<CopiedBlock> copied,
        IReadOnlyList<CopiedBlock> runsOn,
        float trussHalfWidth,
        Func<Guid> newId)
    {
        ArgumentNullException.ThrowIfNull(copied);
        ArgumentNullException.ThrowIfNull(runsOn);
        ArgumentNullException.ThrowIfNull(newId);
        if (copied.Count == 0)
        {
            return ImmutableArray<CopiedBlock>.Empty;
        }

        // Starts at +infinity so the first block's lower bound always wins the minimum.
        float near = float.PositiveInfinity;
        foreach (CopiedBlock block in copied)
        {
            // Only the lowest bound of the selection matters; the step measures from there.
            near = MathF.Min(near, AcrossOf(block, trussHalfWidth).Item1);
        }

        float far = float.NegativeInfinity;
        // An empty run list makes the selection run past itself: the step becomes its own width
        // along x.
        foreach (CopiedBlock block in runsOn.Count > 0 ? runsOn : copied)
        {
            far = MathF.Max(far, AcrossOf(block, trussHalfWidth).Item2);
        }

        // With no finite bounds on either side the step falls back to zero, so copies land on the
        // originals rather than at infinity.
        float step = float.IsFinite(far - near) ? far - near : 0f;

        // Every copy moves along x by the same step
        Vector3 run = new(step, 0f, 0f);
        // Capacity equals the count and one block is added per copied block, so MoveToImmutable
        // finds the builder full.
        ImmutableArray<CopiedBlock>.Builder rounds = ImmutableArray.CreateBuilder<CopiedBlock>(copied.Count);
        foreach (CopiedBlock block in copied)
        {
            rounds.Add(block switch
            {
                CopiedBlock.Truss truss => new CopiedBlock.Truss(truss.Piece with
                {
                    Id = newId(),
                    Locked = false,
                    Start = truss.Piece.Start + run,
                    End = truss.Piece.End + run,
                }),
                CopiedBlock.Deck deck => new CopiedBlock.Deck(deck.Block with
                {
                    Id = newId(),
                    Locked = false,
                    Centre = deck.Block.Centre + new Vector2(step, 0f),
                }),
                CopiedBlock.Floor floor => new CopiedBlock.Floor(floor.Block with
                {
                    Id = newId(),
                    Locked = false,
                    Centre = floor.Block.Centre + new Vector2(step, 0f),
                }),
                _ => throw new ArgumentOutOfRangeException(nameof(copied)),
            });
        }

        return rounds.MoveToImmutable();
    }

    /// <summary>
    /// A block's extent along x. A truss spans its two ends, widened by
    /// <paramref name="trussHalfWidth"/> scaled by how far the piece runs across x; a deck or a
    /// floor spans its rotated bound.
    /// </summary>
    public static (float Lower, float Upper) AcrossOf(CopiedBlock block, float trussHalfWidth)
    {
        switch (block)
        {
            case CopiedBlock.Truss truss:
            {
                TrussPiece piece = truss.Piece;
                Vector2 start = Plan(piece.Start);
                Vector2 end = Plan(piece.End);
                // Near-zero plan length would divide by almost nothing; a piece that short gets
                // the full half width instead.
                float offset = Across(piece) > 1e-6f
                    ? trussHalfWidth * MathF.Abs(end.Y - start.Y) / Across(piece)
                    : trussHalfWidth;
                return (MathF.Min(start.X, end.X) - offset, MathF.Max(start.X, end.X) + offset);
            }

            case CopiedBlock.Deck deck:
                return Bounds(deck.Block.Centre, deck.Block.Size, deck.Block.RotationDegrees);

            case CopiedBlock.Floor floor:
                return Bounds(floor.Block.Centre, floor.Block.Size, floor.Block.RotationDegrees);

            default:
                throw new ArgumentOutOfRangeException(nameof(block));
        }
    }

    // How far half a rectangle of the given size, rotated by fromDegrees, reaches along a heading
    private static float Across(Vector2 definition, float fromDegrees, float headingDegrees)
    {
        float along = headingDegrees - fromDegrees;
        // Half the width reaches by |cos| of the turn and half the depth by |sin|. A 4 by 2 deck
        // turned 90 degrees off the heading reaches 1 along it.
        return (definition.X / 2f * MathF.Abs(Cos(along))) + (definition.Y / 2f * MathF.Abs(Sin(along)));
    }

    // The unit vector of a heading in the floor's (x, z) plane
    private static Vector2 Unit(float degrees) => new(Cos(degrees), -Sin(degrees));

    private static float Cos(float degrees)
    {
        float wrapped = PlanAngle.Wrap(degrees);
        // Exact quarter turns return exact values so blocks set at right angles land on whole
        // coordinates instead of picking up float residue.
        return wrapped == 0f ? 1f
            : wrapped == 90f || wrapped == 270f ? 0f
            : wrapped == 180f ? -1f
            : MathF.Cos(wrapped * (MathF.PI / 180f));
    }

    private static float Sin(float degrees)
    {
        float wrapped = PlanAngle.Wrap(degrees);
        return wrapped == 0f || wrapped == 180f ? 0f
            : wrapped == 90f ? 1f
            : wrapped == 270f ? -1f
            : MathF.Sin(wrapped * (MathF.PI / 180f));
    }

    private static float Heading(TrussPiece piece) => new TrussBlock(piece.Start, piece.End).HeadingDegrees;

    private static Vector2 Plan(Vector3 world) => new(world.X, world.Z);

    // The piece's length in plan
    private static float Across(TrussPiece piece) => Vector2.Distance(Plan(piece.Start), Plan(piece.End));

    // The old block's centre moved along its heading by its own half length plus the new one's reach,
    // so their ends touch
    private static Vector2 Rest(Footing after, Vector2 away, float across) => after.Centre + (away * (after.HalfLength + across));

    /// <summary>
    /// A rotated rectangle's extent along x around its centre.
    /// </summary>
    internal static (float Lower, float Upper) Bounds(Vector2 centre, Vector2 size, float rotationDegrees)
    {
        // Heading zero measures the rotated rectangle's reach along x alone.
        float run = Across(size, rotationDegrees, 0f);
        return (centre.X - run, centre.X + run);
    }
}
