namespace RALBENOR.Rendering.Stage;

/// <summary>A light fixture's shape and beam geometry: its parts, each carried by a joint (base, yoke,
/// head), the bounds of each joint's parts, the yoke drop, the lens, and the axis the fixture emits along.
/// </summary>
/// <remarks>
/// <para>
/// The emitter axis is either given or derived from the emitting head parts' bounds: the longest
/// extent of those bounds, pointing down when it is the vertical one.
/// </para>
/// <para>
/// <see cref="AtLength"/> stretches the yoke and head parts along the emitter axis past
/// <see cref="StretchFrom"/>, and <see cref="AtSize"/> scales the whole model; both copies are memoised
/// and keep this model as their <see cref="AsModelled">as-modelled</see> source.
/// </para>
/// <para>
/// <see cref="CellPoints"/> are a fused fixture's lamp positions, carried through the scaling.
/// </para>
/// </remarks>
public sealed class FixtureModel {

    /// <summary>How much of a cell's half pitch the emitter's glow fills.</summary>
    public const float EmitterGlowFill = 0.8f;

    /// <summary>How far short of the head's reach the stretch starts when the model gives no stretch
    /// end.</summary>
    public const float DefaultEndZone = 0.06f;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, FixtureModel> _alongPath
        = new();

    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, FixtureModel> _scaled
        = new();

    /// <summary>The resolution of the stretch memo's keys: stretch lengths round to this, so
    /// float-equal lengths from a fixture's arithmetic rebuild once.
    /// </summary>
    public const float LengthResolution = 0.001f;

    /// <summary>The lower bound of a stretch's factor.</summary>
    private const float MinDivisionFactor = 0.02f;

    /// <summary>The tolerance within which a head part counts as reaching across the stretch threshold.
    /// </summary>
    private const float BoundaryClearance = 0.0005f;

    /// <summary>The steps per unit that size factors round to for the size memo's keys.</summary>
    private const int SizeSteps = 4;

    private readonly System.Collections.Immutable.ImmutableArray<System.Numerics.Vector3> _cellPoints
        = System.Collections.Immutable.ImmutableArray<System.Numerics.Vector3>.Empty;

    private readonly float _cellRadius;

    private readonly System.Numerics.Vector3? _stretchEnd;

    private static readonly System.Lazy<FixtureModel> BuiltInSpotModel = new(Spot);

    private static readonly System.Lazy<FixtureModel> PlaceholderModel = new(Generic);

    /// <param name="name">The model's name.</param>
    /// <param name="yokeDrop">How far the yoke hangs below its hinge.</param>
    /// <param name="lensForward">Where the head's front sits behind the yoke's origin.</param>
    /// <param name="lensFaceRadius">The lens disc's radius - the fixture's beam radius.</param>
    public FixtureModel(string name,
                        System.Collections.Immutable.ImmutableArray<FixturePart> parts,
                        float yokeDrop,
                        float lensForward,
                        float lensFaceRadius,
                        System.Numerics.Vector3? mountPoint = null,
                        System.Numerics.Vector3? stretchEnd = null)
        : this(name, parts, yokeDrop, lensForward, lensFaceRadius, mountPoint, stretchEnd, null)
    {
    }

    /// <summary>A model whose emitter is a string of <paramref name="leds"/> lamps along a path of the
    /// given length.</summary>
    public static FixtureModel WithCellsAlongPath(string name,
                                                  System.Collections.Immutable.ImmutableArray<FixturePart> parts,
                                                  float yokeDrop,
                                                  float lensForward,
                                                  float lensFaceRadius,
                                                  int leds,
                                                  float length,
                                                  System.Collections.Immutable.ImmutableArray<System.Numerics.Vector3> cellPoints)
    {
        // At least one lamp is enforced, so pathLeds > 0 always marks this model as a path model.
        return new FixtureModel(name, parts, yokeDrop, lensForward, lensFaceRadius, null, null, null,
            System.Math.Max(leds, 1), length, 0)
        {
            CellPoints = cellPoints.IsDefault
                ? System.Collections.Immutable.ImmutableArray<System.Numerics.Vector3>.Empty
                : cellPoints,
        };
    }

    /// <summary>A model whose emitter is a set of fused lamps at the given points.</summary>
    public static FixtureModel WithCells(string name,
                                         System.Collections.Immutable.ImmutableArray<FixturePart> parts,
                                         float yokeDrop,
                                         float lensForward,
                                         float lensFaceRadius,
                                         System.Numerics.Vector3? mountPoint,
                                         System.Numerics.Vector3? stretchEnd,
                                         System.Collections.Immutable.ImmutableArray<System.Numerics.Vector3> cellPoints,
                                         float cellRadius)
    {
        return new FixtureModel(name, parts, yokeDrop, lensForward, lensFaceRadius, mountPoint, stretchEnd,
            null, 0, 0f, cellPoints.Length)
        {
            CellPoints = cellPoints,
            CellRadius = cellRadius,
        };
    }

    /// <summary>A fused fixture's lamp positions, in head space; empty otherwise.</summary>
    public System.Collections.Immutable.ImmutableArray<System.Numerics.Vector3> CellPoints
    {
        get => _cellPoints;
        private init => _cellPoints = value;
    }

    /// <summary>A fused lamp's radius; zero otherwise.</summary>
    public float CellRadius
    {
        get => _cellRadius;
        private init => _cellRadius = value;
    }

    private FixtureModel(string name,
                         System.Collections.Immutable.ImmutableArray<FixturePart> parts,
                         float yokeDrop,
                         float lensForward,
                         float lensFaceRadius,
                         System.Numerics.Vector3? mountPoint,
                         System.Numerics.Vector3? stretchEnd,
                         System.Numerics.Vector3? emitterAxis,
                         int pathLeds = 0,
                         float pathLength = 0f,
                         int cellCount = 0)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(yokeDrop);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(lensForward);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(lensFaceRadius);
        if (parts.IsDefaultOrEmpty)
        {
            throw new ArgumentException($"A model needs its parts ({name}).", nameof(parts));
        }

        var head = FixtureBounds.Empty;
        var yoke = FixtureBounds.Empty;
        var emittingHead = FixtureBounds.Empty;
        var bases = FixtureBounds.Empty;
        var topHeight = 0f;
        foreach (var part in parts)
        {
            // Every part must hold whole triangles, because the bounds and the merged draw batches
            // read the indices as triangles.
            if (part.Mesh.Indices.IsDefaultOrEmpty || part.Mesh.Indices.Length % 3 != 0)
            {
                throw new ArgumentException(
                    $"The {name} model needs closed triangles ({part.Name}).", nameof(parts));
            }

            if (part.Surface == FixtureSurface.Carrier && part.Colour is null)
            {
                throw new ArgumentException(
                    $"The {name} model's carrier {part.Name} needs its lightness colour.",
                    nameof(parts));
            }

            if (part.Joint == FixtureJoint.Head)
            {
                head = head.Including(part.Mesh);
                if (part.Emits)
                {
                    emittingHead = emittingHead.Including(part.Mesh);
                }
            }
            else if (part.Joint == FixtureJoint.Yoke)
            {
                yoke = yoke.Including(part.Mesh);
            }
            else
            {
                // TopHeight starts at zero and only rises, so a base that lies entirely below the
                // origin reports zero.
                foreach (var p in part.Mesh.Positions)
                {
                    topHeight = System.MathF.Max(topHeight, p.Y);
                }

                bases = bases.Including(part.Mesh);
            }
        }

        // The stretch and the emitter geometry both measure along the head, and the yoke drop
        // offsets the yoke, so both joints are required.
        if (head.IsEmpty || yoke.IsEmpty)
        {
            throw new ArgumentException($"The {name} model needs its head and yoke parts.",
                nameof(parts));
        }

        Name = name;
        Parts = parts;
        DrawBatches = FixtureMerger.MergeFixtureParts(parts);
        YokeDrop = yokeDrop;
        LensForward = lensForward;
        LensFaceRadius = lensFaceRadius;
        HeadBounds = head;
        YokeBounds = yoke;
        BaseBounds = bases;
        TopHeight = topHeight;
        MountPoint = mountPoint;
        if (emitterAxis is { } givenAxis)
        {
            EmitterAxis = givenAxis;
            EmitterSpan = ProjectionSpan(emittingHead, givenAxis, lensFaceRadius);
        }
        else
        {
            var (derivedAxis, derivedSpan) = AxisFromBounds(emittingHead, lensFaceRadius);
            EmitterAxis = derivedAxis;
            EmitterSpan = derivedSpan;
        }

        EmitterWidth = emittingHead.IsEmpty
            ? lensFaceRadius
            : WidthAcross(emittingHead, EmitterAxis);
        _stretchEnd = stretchEnd;
        var (bodySpan, stretchFrom) = BodyGeometry(parts, head, EmitterAxis, stretchEnd);
        BodySpan = bodySpan;
        StretchFrom = stretchFrom;
        Length = BodySpan.Far - BodySpan.Near;
        // Cell emitters override the axis and span that were derived above. The body span and
        // stretch threshold keep their geometric values; AtLength ignores cell models anyway.
        if (cellCount > 0)
        {
            CellsByVertex = true;
            EmitterAxis = System.Numerics.Vector3.Zero;
            EmitterSpan = (0f, cellCount);
        }

        // A path model replaces its body with the path length, so Length reports the path. AtSize
        // returns path models unchanged.
        if (pathLeds > 0)
        {
            CellsByVertex = true;
            FollowsPath = true;
            EmitterAxis = System.Numerics.Vector3.Zero;
            EmitterSpan = (0f, pathLeds);
            BodySpan = (0f, pathLength);
            StretchFrom = 0f;
            Length = pathLength;
        }

        // A newly built model is its own source. Stretched and ScaledFromModelled then overwrite
        // this with the source model's AsModelled.
        AsModelled = this;
    }

    /// <summary>Whether the emitter is a set of lamp cells rather than a continuous axis.</summary>
    public bool CellsByVertex { get; }

    /// <summary>Whether the lamp cells run along a path.</summary>
    public bool FollowsPath { get; }

    /// <summary>The body span along the emitter axis and the distance from the origin past which the
    /// head stretches: the stretch end's projection when given, else the head's reach less the
    /// default end zone. The body span's ends are those of the head parts reaching across that
    /// distance.
    /// </summary>
    private static ((float Near, float Far) Span, float StretchFrom) BodyGeometry(
        System.Collections.Immutable.ImmutableArray<FixturePart> parts,
        FixtureBounds head,
        System.Numerics.Vector3 axis,
        System.Numerics.Vector3? stretchEnd)
    {
        var (low, high) = ProjectionSpan(head, axis, 0f);
        var reach = System.MathF.Max(high, -low);
        // The threshold is clamped at zero. When no stretch end is given, a head that reaches less
        // than DefaultEndZone gets a threshold of zero, and Stretched then returns the model
        // unchanged.
        var threshold = System.MathF.Max(stretchEnd is { } end
            ? System.MathF.Abs(System.Numerics.Vector3.Dot(end, axis))
            : reach - DefaultEndZone, 0f);
        // Infinity marks a side that has not been set yet, so that a part straddling the threshold
        // replaces it. A side whose head does not reach past the threshold keeps the head's own
        // extent.
        var far = high > threshold ? float.NegativeInfinity : high;
        var near = -low > threshold ? float.PositiveInfinity : low;
        foreach (var part in parts)
        {
            if (part.Joint != FixtureJoint.Head)
            {
                continue;
            }

            var (partLow, partHigh) = ProjectionSpan(FixtureBounds.Empty.Including(part.Mesh), axis, 0f);
            // A part counts as spanning the threshold within BoundaryClearance, so a part whose
            // face lies exactly on the threshold still sets the body's end despite float error.
            if (high > threshold && partLow <= threshold + BoundaryClearance
                && partHigh >= threshold - BoundaryClearance)
            {
                far = System.MathF.Max(far, partHigh);
            }

            if (-low > threshold && partLow <= -threshold + BoundaryClearance
                && partHigh >= -threshold - BoundaryClearance)
            {
                near = System.MathF.Min(near, partLow);
            }
        }

        // If no part spans the threshold on a side that reaches past it, that side falls back to
        // the head's full extent.
        if (!float.IsFinite(far))
        {
            far = high;
        }

        if (!float.IsFinite(near))
        {
            near = low;
        }

        return ((near, far), threshold);
    }

    /// <summary>The bounds' span along an axis; <c>(-fallback, fallback)</c> for empty bounds.</summary>
    private static (float Low, float High) ProjectionSpan(FixtureBounds bounds,
                                                          System.Numerics.Vector3 axis,
                                                          float fallback)
    {
        if (bounds.IsEmpty)
        {
            return (-fallback, fallback);
        }

        var min = System.Numerics.Vector3.Dot(bounds.Min, axis);
        var max = System.Numerics.Vector3.Dot(bounds.Max, axis);
        return (System.MathF.Min(min, max), System.MathF.Max(min, max));
    }

    /// <summary>The bounds' largest half extent across the axis.</summary>
    private static float WidthAcross(FixtureBounds bounds, System.Numerics.Vector3 axis)
    {
        var half = bounds.HalfSize;
        var along = System.Numerics.Vector3.Abs(axis);
        // The (1 - |axis|) weighting removes the component along the axis. This holds exactly only
        // for axis-aligned unit axes, which is all the derivation produces.
        return System.MathF.Max(half.X * (1f - along.X),
            System.MathF.Max(half.Y * (1f - along.Y), half.Z * (1f - along.Z)));
    }

    /// <summary>The emitter axis derived from the emitting parts' bounds - their longest extent,
    /// pointing down when that is the vertical one - and the span along it.</summary>
    private static (System.Numerics.Vector3 Axis, (float Low, float High) Span) AxisFromBounds(
        FixtureBounds bounds, float fallback)
    {
        if (bounds.IsEmpty)
        {
            return (System.Numerics.Vector3.UnitX, (-fallback, fallback));
        }

        var size = bounds.Max - bounds.Min;
        // Ties between Y and X, or between Y and Z, go to Y. Because the axis points down, the
        // span is negated and reordered, so Low is still the smaller value.
        if (size.Y > size.X && size.Y >= size.Z)
        {
            return (-System.Numerics.Vector3.UnitY, (-bounds.Max.Y, -bounds.Min.Y));
        }

        if (size.Z > size.X)
        {
            return (System.Numerics.Vector3.UnitZ, (bounds.Min.Z, bounds.Max.Z));
        }

        // Flat or NaN-sized bounds fall back to a span of plus or minus the lens radius along X.
        if (!(size.X > 0f))
        {
            return (System.Numerics.Vector3.UnitX, (-fallback, fallback));
        }

        return (System.Numerics.Vector3.UnitX, (bounds.Min.X, bounds.Max.X));
    }

    /// <summary>The built-in moving-head spot.</summary>
    public static FixtureModel BuiltInSpot => BuiltInSpotModel.Value;

    /// <summary>The shape drawn when a fixture has no shape of its own.</summary>
    public static FixtureModel Placeholder => PlaceholderModel.Value;

    /// <summary>The model's name.</summary>
    public string Name { get; }

    /// <summary>The model's parts, each carried by the joint it rides.</summary>
    public System.Collections.Immutable.ImmutableArray<FixturePart> Parts { get; }

    /// <summary>The parts merged into the batches the renderer draws.</summary>
    public System.Collections.Immutable.ImmutableArray<FixturePart> DrawBatches { get; }

    /// <summary>How far the yoke hangs below its hinge.</summary>
    public float YokeDrop { get; }

    /// <summary>Where the head's front sits behind the yoke's origin - the model's lens plane.
    /// </summary>
    public float LensForward { get; }

    /// <summary>The lens disc's radius - the fixture's beam radius.</summary>
    public float LensFaceRadius { get; }

    /// <summary>The highest point of the base parts, at least zero.</summary>
    public float TopHeight { get; }

    /// <summary>Where the fixture attaches, in its own local space.</summary>
    public System.Numerics.Vector3? MountPoint { get; }

    /// <summary>The axis the fixture emits along; zero for a cell emitter.</summary>
    public System.Numerics.Vector3 EmitterAxis { get; }

    /// <summary>The emitter's span along its axis; for a cell emitter, zero to the cell count.</summary>
    public (float Low, float High) EmitterSpan { get; }

    /// <summary>The emitter's half width across its axis.</summary>
    public float EmitterWidth { get; }

    /// <summary>The glow radius of one of <paramref name="leds"/> lamps spread over the emitter span,
    /// at most the emitter's width; zero for a cell emitter.</summary>
    public float EmitterGlowRadius(int leds)
    {
        if (CellsByVertex)
        {
            return 0f;
        }

        var (low, high) = EmitterSpan;
        // Each lamp takes an equal share of the span, and the glow fills 80 percent of half that
        // share. For example, a span of 1 with 10 lamps gives 0.1 / 2 * 0.8 = 0.04, capped at
        // EmitterWidth. A lamp count of zero or less counts as one.
        return System.MathF.Max(System.MathF.Min(
            (high - low) / System.Math.Max(leds, 1) * 0.5f * EmitterGlowFill, EmitterWidth), 0f);
    }

    /// <summary>The body's length along the emitter axis.</summary>
    public float Length { get; }

    /// <summary>The body's span along the emitter axis.</summary>
    public (float Near, float Far) BodySpan { get; }

    /// <summary>The distance from the origin along the emitter axis past which the model stretches.
    /// </summary>
    public float StretchFrom { get; }

    /// <summary>The model this one was stretched or sized from; the model itself otherwise.</summary>
    public FixtureModel AsModelled
    {
        get;
        private set;
    }

    /// <summary>The model at another length along its emitter axis - memoised at
    /// <see cref="LengthResolution"/>; this model itself at its own length, for a cell emitter, or for
    /// a length that is not positive and finite.
    /// </summary>
    public FixtureModel AtLength(float metres)
    {
        if (CellsByVertex || !(metres > 0f) || !float.IsFinite(metres))
        {
            return this;
        }

        // Keys are lengths in millimetre steps, so a length within half a step of the current
        // length returns this model instead of building a copy. The int cast assumes metres /
        // LengthResolution fits in an int.
        var key = (int)System.MathF.Round(metres / LengthResolution);
        return key == (int)System.MathF.Round(Length / LengthResolution)
            ? this
            : _alongPath.GetOrAdd(key, static (k, source) => source.Stretched(k * LengthResolution), this);
    }

    /// <summary>A copy at another length: the yoke and head parts are stretched along the emitter axis
    /// past <see cref="StretchFrom"/> at each end the head reaches beyond it, the lens, its radius and
    /// the stretch end moved with them.
    /// </summary>
    private FixtureModel Stretched(float metres)
    {
        var axis = EmitterAxis;
        var (headLow, headHigh) = ProjectionSpan(HeadBounds, axis, 0f);
        var threshold = StretchFrom;
        var stretchedEnds = (headHigh > threshold ? 1 : 0) + (-headLow > threshold ? 1 : 0);
        // If no end of the head reaches past the threshold, or the threshold is zero, there is
        // nothing to stretch and the factor would divide by zero, so the model is returned as it
        // is.
        if (stretchedEnds == 0 || !(threshold > 0f))
        {
            return this;
        }

        // Each stretched end adds threshold*(factor-1) to the length, so the factor shares the
        // length change among those ends. For example, length 0.5, threshold 0.2, one end, target
        // 0.6: factor = 1 + 0.1/0.2 = 1.5. A large shortening is clamped at MinDivisionFactor, so
        // the copy can come out longer than asked but never turns inside out.
        var factor = System.MathF.Max(1f + (metres - Length) / (threshold * stretchedEnds),
            MinDivisionFactor);
        var stretchPositive = headHigh > threshold;
        var stretchNegative = -headLow > threshold;
        var joints = System.Collections.Immutable.ImmutableArray.CreateBuilder<FixturePart>(Parts.Length);
        var lensExtent = 0f;
        var stretchedLensExtent = 0f;
        foreach (var part in Parts)
        {
            if (part.Joint == FixtureJoint.Base)
            {
                joints.Add(part);
            }
            else
            {
                var offset = part.Joint == FixtureJoint.Yoke
                    ? new System.Numerics.Vector3(0f, YokeDrop, 0f)
                    : System.Numerics.Vector3.Zero;
                var positions = part.Mesh.Positions;
                var shifted = System.Collections.Immutable.ImmutableArray
                    .CreateBuilder<System.Numerics.Vector3>(positions.Length);
                var normals = System.Collections.Immutable.ImmutableArray
                    .CreateBuilder<System.Numerics.Vector3>(part.Mesh.Normals.Length);
                for (var v = 0; v < positions.Length; v++)
                {
                    var point = positions[v];
                    // Yoke vertices are measured with YokeDrop added to Y, so the threshold
                    // applies in the head's frame. Only the translation uses the unoffset point,
                    // which keeps the yoke mesh in its own space.
                    var projection = System.Numerics.Vector3.Dot(point + offset, axis);
                    var (moved, compress) = StretchedBy(projection);
                    var translated = point + axis * (moved - projection);
                    shifted.Add(translated);
                    if (v < part.Mesh.Normals.Length)
                    {
                        var normal = part.Mesh.Normals[v];
                        // Scaling positions along the axis by the factor changes the normals by
                        // the inverse of that scale along the axis. Adding the axis component
                        // times (1/compress - 1) gives the inverse-transpose result, which is then
                        // renormalised.
                        normals.Add(compress == 1f
                            ? normal
                            : System.Numerics.Vector3.Normalize(normal +
                            axis * (System.Numerics.Vector3.Dot(normal, axis) * ((1f / compress) - 1f))));
                    }

                    if (part.Surface == FixtureSurface.Lens)
                    {
                        lensExtent = System.MathF.Max(lensExtent,
                            System.MathF.Sqrt(point.X * point.X + point.Z * point.Z));
                        stretchedLensExtent = System.MathF.Max(stretchedLensExtent,
                            System.MathF.Sqrt(translated.X * translated.X + translated.Z * translated.Z));
                    }
                }

                joints.Add(part with { Mesh = part.Mesh with
                {
                    Positions = shifted.MoveToImmutable(), Normals = normals.MoveToImmutable(),
                } });
            }
        }

        var lens = new System.Numerics.Vector3(0f, -LensForward, 0f);
        var lensProjection = System.Numerics.Vector3.Dot(lens, axis);
        // The lens sits at -LensForward on Y. It is moved the same way as the parts, and its new
        // forward distance is read back from Y.
        var lensForward = -(lens + axis * (StretchedBy(lensProjection).Position - lensProjection)).Y;
        // The lens radius grows with the widest lens vertex measured in XZ. If there are no lens
        // vertices, or they lie on the Y axis, the radius is left unchanged.
        var radius = lensExtent > 0f ? LensFaceRadius * stretchedLensExtent / lensExtent : LensFaceRadius;
        var stretchEnd = _stretchEnd is { } end
            ? end + axis * (StretchedBy(System.Numerics.Vector3.Dot(end, axis)).Position
                - System.Numerics.Vector3.Dot(end, axis))
            : (System.Numerics.Vector3?)null;
        return new FixtureModel(Name, joints.MoveToImmutable(), YokeDrop, lensForward, radius, MountPoint,
            stretchEnd, axis)
        {
            AsModelled = AsModelled,
        };

        (float Position, float Compress) StretchedBy(float projection)
        {
            if (projection > threshold)
            {
                return stretchPositive
                    ? (projection + threshold * (factor - 1f), 1f)
                    : (projection, 1f);
            }

            if (projection < -threshold)
            {
                return stretchNegative
                    ? (projection - threshold * (factor - 1f), 1f)
                    : (projection, 1f);
            }

            return (projection >= 0f ? stretchPositive : stretchNegative)
                ? (projection * factor, factor)
                : (projection, 1f);
        }
    }

    /// <summary>The model at another size - memoised per rounded size step; this model itself at its
    /// own size, on a path, or for a factor that is not positive and finite.
    /// </summary>
    public FixtureModel AtSize(float factor)
    {
        if (FollowsPath || !(factor > 0f) || !float.IsFinite(factor))
        {
            return this;
        }

        // A factor rounds to quarter steps, so 1.1 maps to stage 4, which is this model. Factors
        // below 0.125 round to stage 0 and also return this model.
        var stage = (int)System.MathF.Round(factor * SizeSteps);
        return stage != SizeSteps && stage > 0
            ? _scaled.GetOrAdd(stage, static (s, source) => source.ScaledFromModelled(s / (float)SizeSteps), this)
            : this;
    }

    private FixtureModel ScaledFromModelled(float factor)
    {
        var clone = Scaled(factor);
        clone.AsModelled = AsModelled;
        return clone;
    }

    /// <summary>The bounds of the head parts.</summary>
    public FixtureBounds HeadBounds { get; }

    /// <summary>The bounds of the yoke parts.</summary>
    public FixtureBounds YokeBounds { get; }

    /// <summary>The bounds of the base parts.</summary>
    public FixtureBounds BaseBounds { get; }

    public override string ToString() => Name;

    /// <summary>A copy with every size scaled about its origin.</summary>
    public FixtureModel Scaled(float factor)
    {
        if (!(factor > 0f) || !float.IsFinite(factor))
        {
            throw new ArgumentOutOfRangeException(nameof(factor), factor, "Greater than 0.");
        }

        var parts = System.Collections.Immutable.ImmutableArray.CreateBuilder<FixturePart>(Parts.Length);
        foreach (var part in Parts)
        {
            var vertices = System.Collections.Immutable.ImmutableArray
                .CreateBuilder<System.Numerics.Vector3>(part.Mesh.Positions.Length);
            foreach (var point in part.Mesh.Positions)
            {
                vertices.Add(point * factor);
            }

            parts.Add(part with { Mesh = part.Mesh with { Positions = vertices.MoveToImmutable() } });
        }

        // Cell positions are scaled along with the mesh so they stay on the lamps. A path model
        // never reaches this point through AtSize, which returns it unchanged.
        if (CellsByVertex && !FollowsPath)
        {
            var cells = System.Collections.Immutable.ImmutableArray
                .CreateBuilder<System.Numerics.Vector3>(CellPoints.Length);
            foreach (var cell in CellPoints)
            {
                cells.Add(cell * factor);
            }

            return WithCells(Name, parts.MoveToImmutable(), YokeDrop * factor, LensForward * factor,
                LensFaceRadius * factor, MountPoint * factor, _stretchEnd * factor, cells.MoveToImmutable(),
                CellRadius * factor);
        }

        // The emitter axis is not passed here and is derived again from the scaled bounds. Uniform
        // scaling keeps the longest extent, so the axis stays the same.
        return new FixtureModel(Name, parts.MoveToImmutable(), YokeDrop * factor,
            LensForward * factor, LensFaceRadius * factor, MountPoint * factor, _stretchEnd * factor);
    }

    /// <summary>The placeholder's shape - a small yoke box above a head box.</summary>
    private static FixtureModel Generic()
    {
        const string name = "Head";
        var mesh = Box(new System.Numerics.Vector3(0f, 0.18f, 0f),
                       new System.Numerics.Vector3(0.05f, 0.06f, 0.05f));
        var cone = Box(System.Numerics.Vector3.Zero, new System.Numerics.Vector3(0.13f));
        var parts = new[]
        {
            new FixturePart("Head", mesh, FixtureJoint.Yoke, FixtureSurface.Plastic, null, 1f),
            new FixturePart("Cone", cone, FixtureJoint.Head, FixtureSurface.Metal, null, 1f),
        };
        return new FixtureModel(name, System.Runtime.InteropServices.ImmutableCollectionsMarshal
            .AsImmutableArray(parts), 0.17f, 0.13f, 0.14f);
    }

    /// <summary>An axis-aligned box around <paramref name="origin"/> with the given half size - one
    /// quad per face, each with its face's normal.
    /// </summary>
    private static MeshData Box(System.Numerics.Vector3 origin, System.Numerics.Vector3 scale)
    {
        var positions = System.Collections.Immutable.ImmutableArray
            .CreateBuilder<System.Numerics.Vector3>(24);
        var normals = System.Collections.Immutable.ImmutableArray
            .CreateBuilder<System.Numerics.Vector3>(24);
        var indices = System.Collections.Immutable.ImmutableArray.CreateBuilder<uint>(36);
        ReadOnlySpan<System.Numerics.Vector3> axes =
        [
            System.Numerics.Vector3.UnitX, -System.Numerics.Vector3.UnitX,
            System.Numerics.Vector3.UnitY, -System.Numerics.Vector3.UnitY,
            System.Numerics.Vector3.UnitZ, -System.Numerics.Vector3.UnitZ,
        ];
        foreach (var axis in axes)
        {
            var basisY = System.Numerics.Vector3.Cross(
                System.MathF.Abs(axis.Y) > 0.5f ? System.Numerics.Vector3.UnitZ
                                                : System.Numerics.Vector3.UnitY, axis);
            var basisZ = System.Numerics.Vector3.Cross(axis, basisY);
            var firstVertex = (uint)positions.Count;
            ReadOnlySpan<(float U, float V)> corners =
            [
                (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f),
            ];
            foreach (var (u, v) in corners)
            {
                positions.Add(origin + (axis + basisY * u + basisZ * v) * scale);
                normals.Add(axis);
            }

            ReadOnlySpan<uint> quad = [0, 1, 2, 0, 2, 3];
            for (var i = 0; i < quad.Length; i++)
            {
                indices.Add(firstVertex + quad[i]);
            }
        }

        return new MeshData(positions.MoveToImmutable(), normals.MoveToImmutable(),
            indices.MoveToImmutable());
    }

    /// <summary>The built-in spot: yoke, head, handle and the three lens parts.</summary>
    private static FixtureModel Spot()
    {
        const string name = "Cone";
        var parts = new[]
        {
            new FixturePart("Yoke", StageMeshes.Yoke(), FixtureJoint.Yoke, FixtureSurface.Plastic, null, 1f),
            new FixturePart("Head", StageMeshes.Head(), FixtureJoint.Head, FixtureSurface.Metal, null, 1f),
            new FixturePart("Handle", StageMeshes.Handle(), FixtureJoint.Head, FixtureSurface.Emitter, null, 1f),
            new FixturePart("LensRim", StageMeshes.LensRim(), FixtureJoint.Head, FixtureSurface.Emissive, null, 1f),
            new FixturePart("LensFace", StageMeshes.LensFace(), FixtureJoint.Head, FixtureSurface.Lens, null, 1f),
            new FixturePart("LensCore", StageMeshes.LensCore(), FixtureJoint.Head, FixtureSurface.Optics, null, 1f),
        };
        return new FixtureModel(name, System.Runtime.InteropServices.ImmutableCollectionsMarshal
            .AsImmutableArray(parts), 0.21f, 0.35f, 0.36f);
    }
}
