using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Rendering.Stage;

using static StandardStrip;

// The meshes a strip is drawn with: the flat board is one, and the LED dies are another, each die carrying the cell it belongs to.
//
// Built rather than taken from a file: a strip's length is set by how many LEDs it has, so there is a model for each count, shape and length, made when one is first wanted and reused after. Only a bounded number are held; past that the cache is cleared and models are built afresh.
public static class StripModels
{
    // The footprint of strip the board is cut from.
    public const float BoardWidth = 0.01f;

    public const float BoardThickness = 0.002f;

    // The LED drawn on the board.
    public const float LedSize = 0.005f;

    public const float LedDepth = 0.0012f;

    public const float LedEmissiveScale = 0.2f;

    // How many strip models the cache will hold before it starts again.
    private const int MaxStrips = 512;

    private static readonly ConcurrentDictionary<StripCacheKey, FixtureModel> Models = new();

    // The model a run of this many LEDs is made of, made on first asking: the straight line a count alone describes, or the given shape where it has one point per LED. The length is quantised for the cache.
    public static FixtureModel For(int leds, StripShape shape, float length)
    {
        // A count below one is treated as one LED, so the model and the cache key never have zero
        // LEDs.
        leds = Math.Max(leds, 1);
        // A zero, negative, NaN or infinite length falls back to one LED per Flat step; for
        // example, 8 LEDs become a length of 8 / Flat.
        if (!(length > 0) || !float.IsFinite(length))
        {
            length = leds / (float)Flat;
        }

        // The length is stored as whole steps of 1 / Flat, so lengths that round to the same step
        // share a model. A shape without exactly one point per LED is keyed as null, matching the
        // straight line LedPoints draws for it.
        StripCacheKey key = new(leds, shape is not null && shape.Count == leds ? shape : null, (int)MathF.Round(length * (float)Flat));
        if (Models.TryGetValue(key, out FixtureModel? model))
        {
            return model;
        }

        // Clearing is coarse and not atomic with the add that follows: concurrent callers may
        // overfill the cache briefly, and a model in use elsewhere stays valid because it is only
        // dropped from the cache.
        if (Models.Count >= MaxStrips)
        {
            Models.Clear();
        }

        // The model is built from the key's quantised length, not the caller's, so every caller
        // sharing a key gets the same geometry; at least one step is used, so a length rounding to
        // zero still builds.
        return Models.GetOrAdd(key, k => StripModel(k.LedCount, k.Shape, MathF.Max((float)k.LengthSteps, 1f) / Flat));
    }

    // Where a run's LEDs sit along its board: the shape's own points where it has one per LED, otherwise a straight line centred on the origin.
    public static Vector3[] LedPoints(int leds, StripShape shape, float length)
    {
        leds = Math.Max(leds, 1);
        // Shape points are in pitch units, so a shape's coordinates are scaled by the length per
        // LED.
        float pitch = length / leds;
        Vector3[] points = new Vector3[leds];
        for (int led = 0; led < leds; led++)
        {
            points[led] = shape is not null && shape.Count == leds
                ? new Vector3(shape.Points[led].X * pitch, 0f, shape.Points[led].Y * pitch)
                : new Vector3((led + 0.5f - (leds * 0.5f)) * pitch, 0f, 0f);
        }

        return points;
    }

    // The size of a LED at this pitch, clamped.
    public static float LedSizeFor(float pitch) => Math.Clamp(pitch * 0.85f, 0.018f, 0.1f);

    // The board's width at this pitch: the LED's size plus a thin margin.
    public static float BoardWidthFor(float pitch) => LedSizeFor(pitch) + 0.008f;

    private static FixtureModel StripModel(int leds, StripShape? shape, float length)
    {
        Vector3[] points = LedPoints(leds, shape!, length);
        float pitch = length / leds;
        float ledSize = LedSizeFor(pitch);
        float boardWidth = BoardWidthFor(pitch);
        bool shaped = shape is not null;

        ImmutableArray<FixturePart>.Builder boardParts = ImmutableArray.CreateBuilder<FixturePart>();
        ImmutableArray<FixturePart>.Builder ledParts = ImmutableArray.CreateBuilder<FixturePart>();
        StripMeshBuilder board = new();
        StripMeshBuilder die;
        ImmutableArray<FixturePart> parts;
        ImmutableArray<Vector3>.Builder path;

        if (leds == 1)
        {
            // One pixel has no run between it and another, so the board is a single pitch around it.
            board.AddSegment(points[0] - new Vector3(pitch * 0.5f, 0, 0), points[0] + new Vector3(pitch * 0.5f, 0, 0), boardWidth, -BoardThickness, 0f, null);
        }
        else
        {
            // The board is cut between each LED and the next, extended by half a pitch at either end of the run.
            for (int i = 0; i < leds - 1; i++)
            {
                Vector3 from = points[i];
                Vector3 to = points[i + 1];
                Vector3 along = to - from;
                // Coincident LEDs give no direction to normalise, so no board is cut between them.
                if (along.LengthSquared() < 2f * MathF.Pow(10f, -20f))
                {
                    continue;
                }

                Vector3 direction = Vector3.Normalize(along);
                // Inner joints are extended by half the board width so neighbouring segments
                // overlap at a bend instead of leaving a gap; only the run's two ends get the full
                // half-pitch extension.
                Vector3 outer = i == 0 ? from - (direction * (pitch * 0.5f)) : from - (direction * (boardWidth * 0.5f));
                Vector3 end = i == leds - 2 ? to + (direction * (pitch * 0.5f)) : to + (direction * (boardWidth * 0.5f));

                // Two LEDs too far apart for the board to span are left unjoined.
                if (Vector3.Distance(from, to) > pitch * 1.25f)
                {
                    continue;
                }

                board.AddSegment(outer, end, boardWidth, -BoardThickness, 0f, null);
                if (shaped)
                {
                    // A shaped run gets a board part for each segment.
                    boardParts.Add(new FixturePart(StripPart, board.ToMeshData(), FixtureJoint.Yoke, FixtureSurface.Colour, BoardColour, 1f));
                    board = new StripMeshBuilder();
                }
            }
        }

        die = new StripMeshBuilder();
        for (int led = 0; led < leds; led++)
        {
            // The die is laid along its bearing for one LED size, centred on its point, so it is
            // square and turns with the run.
            Vector3 across = StripAcross(points, led) * (ledSize * 0.5f);
            // The cell is led + 0.5, the middle of the LED's span, so each die's vertices carry
            // its own cell.
            die.AddSegment(points[led] - across, points[led] + across, ledSize, 0f, LedDepth, led + 0.5f);
            if (shaped)
            {
                ledParts.Add(new FixturePart(LedPart, die.ToMeshData(), FixtureJoint.Head, FixtureSurface.Emissive, LedColour, LedEmissiveScale));
                die = new StripMeshBuilder();
            }
        }

        // Whatever board is left over becomes a part; a run that produced no board at all is given one around its first LED.
        if (!board.IsEmpty || boardParts.Count == 0)
        {
            if (board.IsEmpty)
            {
                board.AddSegment(points[0] - new Vector3(pitch * 0.5f, 0, 0), points[0] + new Vector3(pitch * 0.5f, 0, 0), boardWidth, -BoardThickness, 0f, null);
            }

            boardParts.Add(new FixturePart(StripPart, board.ToMeshData(), FixtureJoint.Yoke, FixtureSurface.Colour, BoardColour, 1f));
        }

        if (!die.IsEmpty)
        {
            ledParts.Add(new FixturePart(LedPart, die.ToMeshData(), FixtureJoint.Head, FixtureSurface.Emissive, LedColour, LedEmissiveScale));
        }

        // Board parts come before LED parts in the model's part list.
        parts = boardParts.ToImmutable().AddRange(ledParts);

        // The path the LEDs are strung along, at the height of their dies.
        path = ImmutableArray.CreateBuilder<Vector3>(leds);
        foreach (Vector3 point in points)
        {
            path.Add(new Vector3(point.X, LedDepth, point.Z));
        }

        // The scale of 1 / Flat is the inverse of the step the length was quantised to.
        return FixtureModel.WithCellsAlongPath(StripFamily, parts, pivot: -LedDepth, scale: 1f / Flat, pitch: ledSize * 0.5f, leds, length, path.MoveToImmutable());
    }

    // Each LED's bearing along what it is strung on: towards the next LED, or from the previous one for the last, or the X axis where there is nothing to follow.
    private static Vector3 StripAcross(Vector3[] points, int led)
    {
        Vector3 along = points.Length < 2 ? Vector3.UnitX
            : led + 1 < points.Length ? points[led + 1] - points[led]
            : points[led] - points[led - 1];
        return along.LengthSquared() > 2f * MathF.Pow(10f, -20f) ? Vector3.Normalize(along) : Vector3.UnitX;
    }

    // The names of a strip model's parts.
    private const string StripPart = "Strip";

    private const string LedPart = "LED";

    private const string StripFamily = "LED Strip";

    // The board's colour and the LEDs' colour.
    public static readonly Vector3 BoardColour = new(31f / 255f, 31f / 255f, 33f / 255f);

    public static readonly Vector3 LedColour = new(74f / 255f, 74f / 255f, 74f / 255f);

    // What a strip's cache is keyed on: its LED count, its shape (where it supplies one point per LED) and its quantised length.
    private readonly record struct StripCacheKey(int LedCount, StripShape? Shape, int LengthSteps);

    // Accumulates boxes as positions, normals, indices and, where asked for, the cell each vertex belongs to; where no cell was given the cells are left out and Along comes out absent.
    private sealed class StripMeshBuilder
    {
        private readonly ImmutableArray<Vector3>.Builder points = ImmutableArray.CreateBuilder<Vector3>();

        private readonly ImmutableArray<Vector3>.Builder directions = ImmutableArray.CreateBuilder<Vector3>();

        private readonly ImmutableArray<uint>.Builder indices = ImmutableArray.CreateBuilder<uint>();

        private readonly ImmutableArray<float>.Builder cells = ImmutableArray.CreateBuilder<float>();

        private bool carriesCells;

        public bool IsEmpty => points.Count == 0;

        // A box from one point to another across the given width and between the given heights: six faces of four corners each, wound so each faces outward.
        public void AddSegment(Vector3 from, Vector3 to, float width, float bottom, float top, float? cell)
        {
            Vector3 axis = to - from;
            axis.Y = 0f;
            // The box is measured in the horizontal plane only; a vertical or zero-length span
            // falls back to the X axis.
            Vector3 axisN = axis.LengthSquared() > 2f * MathF.Pow(10f, -20f) ? Vector3.Normalize(axis) : Vector3.UnitX;
            Vector3 across = Vector3.Cross(axisN, Vector3.UnitY);
            Vector3 mid = (from + to) * 0.5f;
            mid.Y = (bottom + top) * 0.5f;
            // Half-extents along the run, up and across; for example, 0.04 apart with a board from
            // -0.002 to 0 gives 0.02, 0.001 and half the width.
            Vector3 size = new(Vector3.Distance(new Vector3(from.X, 0f, from.Z), new Vector3(to.X, 0f, to.Z)) * 0.5f, (top - bottom) * 0.5f, width * 0.5f);
            ReadOnlySpan<Vector3> frame = [axisN, Vector3.UnitY, across];
            ReadOnlySpan<(float Along, float Component)> corners = [(-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f)];

            for (int face = 0; face < 6; face++)
            {
                // Faces come in pairs per frame axis: even faces point along the axis and odd ones
                // against it.
                int axis2 = face >> 1;
                float flat = (face & 1) == 0 ? 1f : -1f;
                Vector3 normal = frame[axis2] * flat;
                Vector3 axisDir = frame[(axis2 + 1) % frame.Length];
                Vector3 rightDir = frame[(axis2 + 2) % frame.Length];
                float along = Component(size, axis2);
                float axisSize = Component(size, (axis2 + 1) % frame.Length);
                float rightSize = Component(size, (axis2 + 2) % frame.Length);
                uint first = (uint)points.Count;
                foreach ((float Along, float Component) in corners)
                {
                    points.Add(mid + (normal * along) + (axisDir * (Along * axisSize)) + (rightDir * (Component * rightSize)));
                    directions.Add(normal);
                    // Vertices without a cell are still given zero, keeping cells in step with
                    // points; whether the cells are emitted at all is decided by carriesCells.
                    cells.Add(cell.GetValueOrDefault());
                }

                // Winding is flipped when the face's two edge directions point against its normal,
                // so every face stays front-facing outward.
                ReadOnlySpan<uint> textureUp = Vector3.Dot(Vector3.Cross(axisDir, rightDir), normal) > 0f
                    ? [0, 1, 2, 0, 2, 3]
                    : [0, 2, 1, 0, 3, 2];
                foreach (uint offset in textureUp)
                {
                    indices.Add(first + offset);
                }
            }

            carriesCells = carriesCells || cell.HasValue;
        }

        private static float Component(Vector3 vector, int axis) => axis switch
        {
            0 => vector.X,
            1 => vector.Y,
            _ => vector.Z,
        };

        public MeshData ToMeshData()
        {
            MeshData data = new(points.ToImmutable(), directions.ToImmutable(), indices.ToImmutable())
            {
                Along = carriesCells ? cells.ToImmutable() : default,
            };

            return data;
        }
    }
}
