/*
 * Builds the procedural meshes for a stage scene: truss, yoke, head, handle, lens, floor, deck,
 * skirt and backdrop pieces, plus a beam cone and a box hull that are rebuilt on every call. Each
 * builder lays out 2D outlines such as circles, corner-cut rectangles, toe pads, footprints and
 * toothed rings. It then hands them to MeshBuilder, which extrudes, sweeps or lathes them into
 * flat-shaded triangles. MeshBuilder gives every triangle three fresh vertices, so its position,
 * normal and index lists grow together until ToMeshData copies them out.
 */
#pragma warning disable CA1708
using System.Numerics;
using System.Runtime.InteropServices;
using RALBENOR.Data.Dummies;

namespace RALBENOR.Rendering.Stage;

public static partial class StageMeshes
{
    private const float ToeRootX = -0.355f;

    private const float ToeTipX = 0.23f;

    private const float ToeRootZ = -0.365f;

    private const float ToeTipZ = 0.41f;

    private const int ToeProfileSegments = 6;

    private const float RimBackX = 0.022f;

    private const float RimFillWallThickness = 0.0015f;

    private const float RimInteriorClearance = 0.005f;

    private const int RimLoftSegments = 32;

    private const int LensProfileSegments = 48;

    private const int LensSegments = 32;

    private const float LensLipBackX = 0.06f;

    private const int ConeSegments = 12;

    private const float CoreLipX = 0.085f;

    /// <summary>
    /// Each Lazy builds its mesh once, on first use, in the default thread-safe mode. Every later
    /// accessor call returns that same MeshData instance.
    /// </summary>
    private static readonly Lazy<MeshData> _trussSection = new(BuildTrussSection);

    private static readonly Lazy<MeshData> _trussMount = new(BuildTrussMount);

    private static readonly Lazy<MeshData> _yoke = new(BuildYoke);

    private static readonly Lazy<MeshData> _head = new(BuildHead);

    private static readonly Lazy<MeshData> _handle = new(BuildHandle);

    private static readonly Lazy<MeshData> _lensRim = new(BuildLensRim);

    private static readonly Lazy<MeshData> _lensFace = new(BuildLensFace);

    private static readonly Lazy<MeshData> _lensCore = new(BuildLensCore);

    private static readonly Lazy<MeshData> _floor = new(BuildFloor);

    private static readonly Lazy<MeshData> _backdrop = new(BuildBackdrop);

    private static readonly Lazy<MeshData> _deckModule = new(BuildDeckModule);

    private static readonly Lazy<MeshData> _deckLeg = new(BuildDeckLeg);

    private static readonly Lazy<MeshData> _skirtPanel = new(BuildSkirtPanel);

    private static readonly Lazy<MeshData> _floorPanel = new(BuildFloorPanel);

    public static MeshData TrussSection()
    {
        return _trussSection.Value;
    }

    public static MeshData TrussMount()
    {
        return _trussMount.Value;
    }

    public static MeshData Yoke()
    {
        return _yoke.Value;
    }

    public static MeshData Head()
    {
        return _head.Value;
    }

    public static MeshData Handle()
    {
        return _handle.Value;
    }

    public static MeshData LensRim()
    {
        return _lensRim.Value;
    }

    public static MeshData LensFace()
    {
        return _lensFace.Value;
    }

    public static MeshData LensCore()
    {
        return _lensCore.Value;
    }

    public static MeshData Floor()
    {
        return _floor.Value;
    }

    public static MeshData DeckModule()
    {
        return _deckModule.Value;
    }

    public static MeshData DeckLeg()
    {
        return _deckLeg.Value;
    }

    public static MeshData SkirtPanel()
    {
        return _skirtPanel.Value;
    }

    public static MeshData FloorPanel()
    {
        return _floorPanel.Value;
    }

    public static MeshData Backdrop()
    {
        return _backdrop.Value;
    }

    /// <summary>
    /// Unlike the cached meshes, this builds a new cone on every call. The apex sits at the origin
    /// and the base is a circle of radius 1 at y = −1.
    /// </summary>
    public static MeshData BeamCone(int segments)
    {
        // Fewer than three segments can't enclose a base, so smaller counts throw before any
        // geometry is built.
        ArgumentOutOfRangeException.ThrowIfLessThan(segments, 3);
        MeshBuilder builder = new();
        Vector3 baseCenter = new(0f, -1f, 0f);
        // Each segment adds one side triangle and one base triangle, six unshared vertices in all.
        // With segments = 4 the rim corners fall at 0, π/2, π and 3π/2, and the last pair closes
        // at 2π onto the first.
        for (var index = 0; index < segments; ++index)
        {
            var firstAngle = CircleAngle(index, segments);
            var secondAngle = CircleAngle(index + 1, segments);
            var midAngle = (firstAngle + secondAngle) * 0.5f;
            Vector3 firstBase = new(MathF.Cos(firstAngle), -1f, MathF.Sin(firstAngle));
            Vector3 secondBase = new(MathF.Cos(secondAngle), -1f, MathF.Sin(secondAngle));
            // The side drops 1 in height over a radius of 1, a 45° slope. So the outward normal at
            // a rim point at angle θ is (cos θ, 1, sin θ) normalized, tilted up toward the apex.
            Vector3 firstNormal = Vector3.Normalize(new Vector3(firstBase.X, 1f, firstBase.Z));
            Vector3 secondNormal = Vector3.Normalize(new Vector3(secondBase.X, 1f, secondBase.Z));
            // The apex has no single normal, so it takes the direction halfway between the two rim
            // angles.
            Vector3 tipNormal = Vector3.Normalize(new Vector3(MathF.Cos(midAngle), 1f, MathF.Sin(midAngle)));
            builder.AddTriangle((Vector3.Zero, tipNormal), (secondBase, secondNormal), (firstBase, firstNormal));
            // The base cap fans out from the centre at y = −1 and faces straight down.
            builder.AddTriangle((baseCenter, -Vector3.UnitY), (firstBase, -Vector3.UnitY), (secondBase, -Vector3.UnitY));
        }

        return builder.ToMeshData();
    }

    /// <summary>
    /// Builds a box spanning −1..1 in X and Z and −1..0 in Y, so it hangs below the origin.
    /// </summary>
    public static MeshData StripHull()
    {
        MeshBuilder builder = new();
        Vector3 center = MakeVector(0f, -0.5f, 0f);
        AddQuad(MakeVector(-1f, 0f, -1f), MakeVector(1f, 0f, -1f), MakeVector(1f, 0f, 1f), MakeVector(-1f, 0f, 1f));
        AddQuad(MakeVector(-1f, -1f, -1f), MakeVector(1f, -1f, -1f), MakeVector(1f, -1f, 1f), MakeVector(-1f, -1f, 1f));
        AddQuad(MakeVector(-1f, 0f, -1f), MakeVector(-1f, -1f, -1f), MakeVector(-1f, -1f, 1f), MakeVector(-1f, 0f, 1f));
        AddQuad(MakeVector(1f, 0f, -1f), MakeVector(1f, -1f, -1f), MakeVector(1f, -1f, 1f), MakeVector(1f, 0f, 1f));
        AddQuad(MakeVector(-1f, 0f, -1f), MakeVector(1f, 0f, -1f), MakeVector(1f, -1f, -1f), MakeVector(-1f, -1f, -1f));
        AddQuad(MakeVector(-1f, 0f, 1f), MakeVector(1f, 0f, 1f), MakeVector(1f, -1f, 1f), MakeVector(-1f, -1f, 1f));
        return builder.ToMeshData();

        // Keeps the given corner order when the normal from (b−a)×(c−a) points away from the box
        // centre, and otherwise reorders to a,d,c,b, so every face ends up wound outward. For the
        // top face, (2,0,0)×(2,0,2) = (0,−4,0), and its dot with (0,0.5,0) is negative, so that
        // face is reversed.
        void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Vector3 faceCenter = ((a + b + c + d) / 4f) - center;
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), faceCenter) > 0f)
            {
                builder.AddQuad(a, b, c, d);
                return;
            }

            builder.AddQuad(a, d, c, b);
        }
    }

    /// <summary>
    /// Builds a flat truss frame in the XY plane: two parallel chords swept along X at two heights,
    /// joined by bracing tubes.
    /// </summary>
    private static MeshData BuildTrussSection()
    {
        MeshBuilder builder = new();
        var profile = CirclePoints(NumericConstants.avb(49), NumericConstants.bk(64));
        builder.AddSegmentSweep(profile, new Vector3(NumericConstants.avb(59), NumericConstants.avb(60), 0f), new Vector3(NumericConstants.avb(61), NumericConstants.avb(60), 0f), 0f);
        builder.AddSegmentSweep(profile, new Vector3(NumericConstants.avb(59), NumericConstants.avb(62), 0f), new Vector3(NumericConstants.avb(61), NumericConstants.avb(62), 0f), 0f);
        var tube = CirclePoints(NumericConstants.avb(63), 8);
        // Each brace spans one bay along X and flips its starting chord with index parity.
        // Consecutive braces therefore meet at the same chord point and form a zigzag.
        for (var index = 0; index < NumericConstants.bk(25); ++index)
        {
            var x = NumericConstants.avb(59) + (NumericConstants.avb(39) * index);
            var diagonal = index % 2 == 0;
            Vector3 first = new(x, diagonal ? NumericConstants.avb(62) : NumericConstants.avb(60), 0f);
            Vector3 second = new(x + NumericConstants.avb(39), diagonal ? NumericConstants.avb(60) : NumericConstants.avb(62), 0f);
            // Both brace ends are pulled inward along the brace by the same distance, so the tube
            // stops short of the chord centrelines.
            var direction = Vector3.Normalize(second - first) * NumericConstants.avb(64);
            builder.AddSegmentSweep(tube, first + direction, second - direction, 0f);
        }

        return builder.ToMeshData();
    }

    private static MeshData BuildTrussMount()
    {
        MeshBuilder builder = new();
        builder.AddOctagonPrism(
            new Vector3(0f, NumericConstants.avb(65), 0f),
            new Vector3(NumericConstants.avb(66), NumericConstants.avb(67), NumericConstants.avb(27)),
            NumericConstants.avb(68));
        return builder.ToMeshData();
    }

    /// <summary>
    /// Assembles the yoke from an extruded toe-pad base, two side arms, two lathed end caps and a
    /// short swept toothed post.
    /// </summary>
    private static MeshData BuildYoke()
    {
        MeshBuilder builder = new();
        builder.AddProfile(
            MakeMonitorToePad(NumericConstants.avb(69), NumericConstants.avb(70), NumericConstants.avb(71), NumericConstants.avb(72), NumericConstants.avb(73), NumericConstants.avb(74), NumericConstants.avb(75), NumericConstants.avb(76)),
            NumericConstants.avb(35),
            NumericConstants.avb(76),
            Matrix4x4.Identity);
        var arm = Footprint(NumericConstants.avb(35), NumericConstants.avb(77), NumericConstants.avb(78), NumericConstants.avb(76));
        foreach (var side in new float[] { -0.34f, 0.34f })
        {
            // In this row-vector matrix, local X maps to world −Z, Y stays Y and local Z maps to
            // world +X, a quarter turn about Y. The arm is then moved to x = side, so the two arms
            // sit mirrored at ±0.34.
            Matrix4x4 transform = new(0f, 0f, -1f, 0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 0f, side, 0f, 0f, 1f);
            builder.AddProfile(arm, NumericConstants.avb(79), NumericConstants.avb(76), transform);
        }

        Vector2[] endcap = [
            new Vector2(0f, NumericConstants.avb(80)),
            new Vector2(NumericConstants.avb(81), NumericConstants.avb(80)),
            new Vector2(NumericConstants.avb(81), NumericConstants.avb(82)),
            new Vector2(NumericConstants.avb(83), NumericConstants.avb(84)),
            new Vector2(0f, NumericConstants.avb(84)),
        ];
        // The end-cap profile is lathed open, so its last point does not join the first. It is
        // turned by the Z rotation before being translated, because System.Numerics applies the
        // left matrix of a product first.
        builder.AddLathe(endcap, NumericConstants.bk(27), false, Matrix4x4.CreateRotationZ(NumericConstants.avb(16)) * Matrix4x4.CreateTranslation(NumericConstants.avb(70), NumericConstants.avb(78), 0f));
        builder.AddLathe(endcap, NumericConstants.bk(27), false, Matrix4x4.CreateRotationZ(NumericConstants.avb(85)) * Matrix4x4.CreateTranslation(NumericConstants.avb(86), NumericConstants.avb(78), 0f));
        builder.AddSegmentSweep(StageProfile(NumericConstants.avb(27), NumericConstants.avb(87), NumericConstants.bk(64)), new Vector3(0f, NumericConstants.avb(88), 0f), Vector3.Zero, NumericConstants.avb(89));
        return builder.ToMeshData();
    }

    private static MeshData BuildHandle()
    {
        // The grip's centre sits one half-height below pitchY, so its top edge lies exactly at
        // pitchY.
        var pitchY = MathF.Sqrt(NumericConstants.avb(98));
        MeshBuilder builder = new();
        builder.AddOctagonPrism(new Vector3(0f, pitchY - NumericConstants.avb(99), 0f), new Vector3(NumericConstants.avb(100), NumericConstants.avb(99), NumericConstants.avb(101)), NumericConstants.avb(89));

        // Each side post spans from yokeTop to lowerTop: its centre is their midpoint and its Y
        // half-extent is half their difference.
        var yokeTop = MathF.Sqrt(NumericConstants.avb(102)) - NumericConstants.avb(18);
        var lowerTop = pitchY - NumericConstants.avb(103) + NumericConstants.avb(18);
        foreach (var side in new float[] { -0.165f, 0.165f })
        {
            builder.AddOctagonPrism(new Vector3(side, (yokeTop + lowerTop) * 0.5f, 0f), new Vector3(NumericConstants.avb(99), (lowerTop - yokeTop) * 0.5f, NumericConstants.avb(99)), NumericConstants.avb(89));
        }

        return builder.ToMeshData();
    }

    /// <summary>
    /// The rim profile is lathed with followCircle set, so its last point links back to the first
    /// and the revolved cross-section is a closed ring.
    /// </summary>
    private static MeshData BuildLensRim()
    {
        MeshBuilder builder = new();
        ReadOnlySpan<Vector2> profile = [
            new Vector2(NumericConstants.avb(104), NumericConstants.avb(105)),
            new Vector2(NumericConstants.avb(106), NumericConstants.avb(105)),
            new Vector2(NumericConstants.avb(100), NumericConstants.avb(107)),
            new Vector2(NumericConstants.avb(100), NumericConstants.avb(108)),
            new Vector2(NumericConstants.avb(39), NumericConstants.avb(108)),
            new Vector2(NumericConstants.avb(39), NumericConstants.avb(109)),
        ];
        builder.AddLathe(profile, NumericConstants.bk(54), true, Matrix4x4.Identity);
        return builder.ToMeshData();
    }

    private static MeshData BuildLensFace()
    {
        return BuildLensDisc(NumericConstants.avb(110), NumericConstants.avb(111));
    }

    private static MeshData BuildLensCore()
    {
        return BuildLensDisc(NumericConstants.avb(81), NumericConstants.avb(112));
    }

    /// <summary>
    /// A single quad in the y = 0 plane, with X and Z each ranging between the same two constants.
    /// </summary>
    private static MeshData BuildFloor()
    {
        MeshBuilder builder = new();
        builder.AddQuad(new Vector3(NumericConstants.avb(113), 0f, NumericConstants.avb(114)),
            new Vector3(NumericConstants.avb(114), 0f, NumericConstants.avb(114)),
            new Vector3(NumericConstants.avb(114), 0f, NumericConstants.avb(113)),
            new Vector3(NumericConstants.avb(113), 0f, NumericConstants.avb(113)));
        return builder.ToMeshData();
    }

    /// <summary>
    /// The outline is centred at y = −0.5 with half-height 0.5, so it runs from y = 0 down to −1.
    /// </summary>
    private static MeshData BuildDeckLeg()
    {
        MeshBuilder builder = new();
        builder.AddOctagonPrism(new Vector3(0f, -0.5f, 0f), new Vector3(NumericConstants.avb(103), 0.5f, NumericConstants.avb(103)), NumericConstants.avb(116));
        return builder.ToMeshData();
    }

    private static MeshData BuildSkirtPanel()
    {
        MeshBuilder builder = new();
        // Like the leg, the outline runs from y = 0 to −1, and with X half-extent 0.5 it covers a
        // unit width.
        builder.AddOctagonPrism(new Vector3(0f, -0.5f, NumericConstants.avb(117)), new Vector3(0.5f, 0.5f, NumericConstants.avb(118)), NumericConstants.avb(7));
        return builder.ToMeshData();
    }

    private static MeshData BuildFloorPanel()
    {
        MeshBuilder builder = new();
        // X and Z half-extents of 0.5 give the panel a unit-square footprint.
        builder.AddOctagonPrism(new Vector3(0f, NumericConstants.avb(119), 0f), new Vector3(0.5f, NumericConstants.avb(120), 0.5f), NumericConstants.avb(30));
        return builder.ToMeshData();
    }

    /// <summary>
    /// A single upright quad at a fixed Z, rising from y = 0. It reuses the floor's two constants
    /// for its X range and height.
    /// </summary>
    private static MeshData BuildBackdrop()
    {
        MeshBuilder builder = new();
        builder.AddQuad(new Vector3(NumericConstants.avb(113), 0f, NumericConstants.avb(121)),
            new Vector3(NumericConstants.avb(114), 0f, NumericConstants.avb(121)),
            new Vector3(NumericConstants.avb(114), NumericConstants.avb(114), NumericConstants.avb(121)),
            new Vector3(NumericConstants.avb(113), NumericConstants.avb(114), NumericConstants.avb(121)));
        return builder.ToMeshData();
    }

    private static MeshData BuildDeckModule()
    {
        MeshBuilder builder = new();
        // Uses an X half-extent of 1 and a Z half-extent of 0.5, making the module twice as wide
        // in X as in Z.
        builder.AddOctagonPrism(new Vector3(0f, NumericConstants.avb(115), 0f), new Vector3(1f, NumericConstants.avb(34), 0.5f), NumericConstants.avb(76));
        return builder.ToMeshData();
    }

    /// <summary>
    /// Lathes one horizontal edge from the axis out to radius at the given height. Its inner point
    /// has X = 0, so AddLathe drops one triangle of each quad, and the result is a flat disc with
    /// one triangle per segment.
    /// </summary>
    private static MeshData BuildLensDisc(float radius, float height)
    {
        MeshBuilder builder = new();
        ReadOnlySpan<Vector2> profile = [
            new Vector2(0f, height),
            new Vector2(radius, height),
        ];

        builder.AddLathe(profile, NumericConstants.bk(54), false, Matrix4x4.Identity);
        return builder.ToMeshData();
    }

    /// <summary>
    /// Returns 2π·index/total; for index 1 of 4 that is π/2. An index equal to total yields exactly
    /// 2π, so the last segment ends on the first angle.
    /// </summary>
    private static float CircleAngle(int index, int total)
    {
        return MathF.PI * 2f * index / total;
    }

    /// <summary>
    /// Samples count points evenly on a circle, starting at (radius, 0) and turning
    /// counterclockwise, without repeating the first point. For count 4 this gives (r,0), (0,r),
    /// (−r,0), (0,−r).
    /// </summary>
    private static Vector2[] CirclePoints(float radius, int count)
    {
        Vector2[] points = new Vector2[count];
        for (var index = 0; index < count; ++index)
        {
            var angle = CircleAngle(index, count);
            points[index] = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
        }

        return points;
    }

    internal static Vector3 MakeVector(float x, float y, float z)
    {
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Builds the right half of the pad outline: the outer rounded corner, the chamfered base
    /// points and the inner rounded corner. It then appends the mirror of that half, giving one
    /// outline symmetric about X = 0.
    /// </summary>
    private static Vector2[] MakeMonitorToePad(float innerX, float outerX, float innerTop, float outerTop, float baseY, float innerRadius, float outerRadius, float chamfer)
    {
        List<Vector2> points = [];
        // The corner centre is inset by the radius from both outerX and outerTop, so no arc point
        // goes past either value.
        Vector2 toeOuterCenter = new(outerX - outerRadius, outerTop - outerRadius);
        for (var index = 0; index <= 8; ++index)
        {
            // These angles fall as the index rises, so this arc is traced in the opposite angular
            // direction to the inner arc below.
            var angle = NumericConstants.avb(16) * (1f - (index / NumericConstants.avb(55)));
            points.Add(toeOuterCenter + (new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * outerRadius));
        }

        points.Add(new Vector2(outerX, baseY + chamfer));
        points.Add(new Vector2(outerX + chamfer, baseY));
        points.Add(new Vector2(innerX - chamfer, baseY));
        points.Add(new Vector2(innerX, baseY + chamfer));

        Vector2 toeinnerCenter = new(innerX - innerRadius, innerTop - innerRadius);
        for (var index = 0; index <= 8; ++index)
        {
            var angle = NumericConstants.avb(16) * index / NumericConstants.avb(55);
            points.Add(toeinnerCenter + (new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * innerRadius));
        }

        var result = points.ToArray();
        // MirrorX also reverses the point order, so the mirrored half continues the same traversal
        // direction instead of doubling back.
        return [.. result, .. MirrorX(result)];
    }

    /// <summary>
    /// Builds an outline with a rounded arc at one end, centred at (0, innerRailZ) with radius
    /// halfExtent. The other end is closed by two points at railCenterZ, each inset from
    /// ±halfExtent by outerRailZ.
    /// </summary>
    private static Vector2[] Footprint(float halfExtent, float railCenterZ, float innerRailZ, float outerRailZ)
    {
        List<Vector2> points = [
            new Vector2(-halfExtent, railCenterZ - outerRailZ),
            new Vector2(-halfExtent, innerRailZ),
        ];

        // The loop starts at 1 and stops one short of the count, so it adds only interior arc
        // samples. The explicit points at ±halfExtent bracket the arc.
        for (var index = 1; index < NumericConstants.bk(25); ++index)
        {
            var angle = NumericConstants.avb(46) * (1f + (index / NumericConstants.avb(41)));
            points.Add(new Vector2(MathF.Cos(angle) * halfExtent, innerRailZ + (MathF.Sin(angle) * halfExtent)));
        }

        points.Add(new Vector2(halfExtent, innerRailZ));
        points.Add(new Vector2(halfExtent, railCenterZ - outerRailZ));
        points.Add(new Vector2(halfExtent - outerRailZ, railCenterZ));
        points.Add(new Vector2(-halfExtent + outerRailZ, railCenterZ));
        return points.ToArray();
    }

    /// <summary>
    /// Builds a toothed ring from four points per segment. At each whole step the outline moves
    /// from radius edgeHeight to bodyRadius, and at each half step it moves back out, so the spans
    /// alternate between the two radii. With segments = 4 the array holds 16 points, and the first
    /// group lies at 0° and 45°.
    /// </summary>
    private static Vector2[] StageProfile(float bodyRadius, float edgeHeight, int segments)
    {
        Vector2[] points = new Vector2[segments * 4];
        var angleStep = MathF.PI * 2f / segments;
        for (var index = 0; index < segments; ++index)
        {
            Vector2 edgeAt = new(MathF.Cos(angleStep * index), MathF.Sin(angleStep * index));
            Vector2 edgeFrom = new(MathF.Cos(angleStep * (index + 0.5f)), MathF.Sin(angleStep * (index + 0.5f)));
            points[index * 4] = edgeAt * edgeHeight;
            points[(index * 4) + 1] = edgeAt * bodyRadius;
            points[(index * 4) + 2] = edgeFrom * bodyRadius;
            points[(index * 4) + 3] = edgeFrom * edgeHeight;
        }

        return points;
    }

    /// <summary>
    /// Negates X and reverses the order, which keeps the original winding in the mirrored copy. For
    /// example, [(1,0),(2,1)] becomes [(−2,1),(−1,0)].
    /// </summary>
    private static Vector2[] MirrorX(Vector2[] points)
    {
        Vector2[] result = new Vector2[points.Length];
        for (var index = 0; index < points.Length; ++index)
        {
            var source = points[points.Length - 1 - index];
            result[index] = new Vector2(-source.X, source.Y);
        }

        return result;
    }

    private sealed partial class MeshBuilder
    {
        /// <summary>
        /// Vertices are never shared. Each AddVertex appends a position, a normal and the next
        /// sequential index, so the three lists always stay the same length and the indices read
        /// 0,1,2,….
        /// </summary>
        private readonly List<Vector3> vertices = [];

        private readonly List<Vector3> normals = [];

        private readonly List<uint> indices = [];

        public void AddTriangle(
            (Vector3 position, Vector3 normal) a,
            (Vector3 position, Vector3 normal) b,
            (Vector3 position, Vector3 normal) c)
        {
            AddVertex(a);
            AddVertex(b);
            AddVertex(c);
        }

        /// <summary>
        /// The normal follows the right-hand rule on a→b→c, so corners that run counterclockwise as
        /// seen from outside face outward. Collinear or coincident corners give a zero cross
        /// product, which can't be normalized.
        /// </summary>
        public void AddFlatTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
            AddTriangle((a, normal), (b, normal), (c, normal));
        }

        /// <summary>
        /// Splits the quad along the a–c diagonal. Each half gets its own normal, so a non-planar
        /// quad shows a crease.
        /// </summary>
        public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            AddFlatTriangle(a, b, c);
            AddFlatTriangle(a, c, d);
        }

        /// <summary>
        /// Outlines a rectangle of half-size X by Y with each corner cut diagonally by
        /// cornerRadius, listed counterclockwise from the bottom edge. For halfExtents X = 1, Y =
        /// 0.5 and cornerRadius 0.1 it starts (−0.9,−0.5), (0.9,−0.5), (1,−0.4). The outline is
        /// handed on with halfExtents.Z and a translation to center.
        /// </summary>
        public void AddOctagonPrism(Vector3 center, Vector3 halfExtents, float cornerRadius)
        {
            Vector2 core = new(halfExtents.X, halfExtents.Y);
            float corner = cornerRadius;
            ReadOnlySpan<Vector2> points = [
                new Vector2((-core.X) + corner, -core.Y),
                new Vector2(core.X - corner, -core.Y),
                new Vector2(core.X, (-core.Y) + corner),
                new Vector2(core.X, core.Y - corner),
                new Vector2(core.X - corner, core.Y),
                new Vector2((-core.X) + corner, core.Y),
                new Vector2(-core.X, core.Y - corner),
                new Vector2(-core.X, (-core.Y) + corner),
            ];
            AddProfile(points, halfExtents.Z, cornerRadius, Matrix4x4.CreateTranslation(center));
        }

        /// <summary>
        /// Centres the profile at the segment midpoint with its local Z along the segment, and
        /// passes half the segment length as the depth. from and to must differ, because CapMatrix
        /// normalizes the direction.
        /// </summary>
        public void AddSegmentSweep(ReadOnlySpan<Vector2> profile, Vector3 from, Vector3 to, float cap = 0f)
        {
            Vector3 direction = to - from;
            AddProfile(profile, direction.Length() * 0.5f, cap, CapMatrix((from + to) * 0.5f, direction));
        }

        /// <summary>
        /// Revolves a profile about the Y axis, reading X as the distance from the axis and Y as
        /// the height. In every angular segment each profile edge becomes a quad, and followCircle
        /// adds the edge from the last point back to the first.
        /// </summary>
        public void AddLathe(ReadOnlySpan<Vector2> points, int segments, bool followCircle, Matrix4x4 matrix)
        {
            var stopBefore = followCircle ? points.Length : points.Length - 1;
            for (var segment = 0; segment < segments; ++segment)
            {
                var previous = CircleAngle(segment, segments);
                var next = CircleAngle(segment + 1, segments);
                for (var index = 0; index < stopBefore; ++index)
                {
                    var point = points[index];
                    var next2 = points[(index + 1) % points.Length];
                    Vector3 a = LiftCap(point, next, matrix);
                    Vector3 b = LiftCap(point, previous, matrix);
                    Vector3 c = LiftCap(next2, previous, matrix);
                    Vector3 d = LiftCap(next2, next, matrix);
                    // A profile point with X ≤ 0 puts a and b at the same position, so this
                    // triangle is skipped. The check on next2 below does the same when c and d
                    // coincide.
                    if (point.X > 0f)
                    {
                        AddFlatTriangle(a, b, c);
                    }

                    if (next2.X > 0f)
                    {
                        AddFlatTriangle(a, c, d);
                    }
                }
            }
        }

        /// <summary>
        /// ToArray copies each list, and the arrays are then wrapped without a further copy. The
        /// builder can keep growing afterwards without changing the mesh already returned.
        /// </summary>
        public MeshData ToMeshData()
        {
            return new MeshData(ImmutableCollectionsMarshal.AsImmutableArray(vertices.ToArray()),
                ImmutableCollectionsMarshal.AsImmutableArray(normals.ToArray()),
                ImmutableCollectionsMarshal.AsImmutableArray(indices.ToArray()));
        }

        /// <summary>
        /// Joins two loops, each at its own offset, with one quad per point, wrapping the last
        /// point to the first. The count comes from outer, so inner needs at least that many
        /// points.
        /// </summary>
        private void AddBand(ReadOnlySpan<Vector2> outer, float outerOffset, ReadOnlySpan<Vector2> inner, float innerOffset, Matrix4x4 matrix)
        {
            var count = outer.Length;
            for (var index = 0; index < count; ++index)
            {
                var next = (index + 1) % count;
                AddQuad(Lift(inner[index], innerOffset, matrix),
                    Lift(inner[next], innerOffset, matrix),
                    Lift(outer[next], outerOffset, matrix),
                    Lift(outer[index], outerOffset, matrix));
            }
        }

        private void AddVertex((Vector3 position, Vector3 normal) value)
        {
            indices.Add((uint)vertices.Count);
            vertices.Add(value.Item1);
            normals.Add(value.Item2);
        }

        private static Vector3 Lift(Vector2 point, float offset, Matrix4x4 matrix)
        {
            return Vector3.Transform(new Vector3(point, offset), matrix);
        }

        /// <summary>
        /// Rotates the profile point about Y by angle, using its X as the radius and keeping Y as
        /// the height, then applies the matrix.
        /// </summary>
        private static Vector3 LiftCap(Vector2 point, float angle, Matrix4x4 matrix)
        {
            return Vector3.Transform(new Vector3(MathF.Cos(angle) * point.X, point.Y, MathF.Sin(angle) * point.X), matrix);
        }

        /// <summary>
        /// Tests whether a corner of a counterclockwise polygon is an ear. The turn
        /// prev→current→next must be a left turn with a cross product above 0.0001, and no other
        /// active vertex may lie inside or on the triangle. For (0,0), (1,0), (1,1) the cross
        /// product is 1, a convex corner.
        /// </summary>
        private static bool Triangular(ReadOnlySpan<Vector2> points, ReadOnlySpan<int> active, int prev, int current, int next)
        {
            Vector2 start = points[prev];
            Vector2 end = points[current];
            Vector2 end1 = points[next];
            Vector2 edge = end - start;
            var area = Cross2(edge, end1 - end);
            if (area <= 0.0001f)
            {
                return false;
            }

            foreach (var candidate in active)
            {
                if (candidate != prev && candidate != current && candidate != next && Cross2(edge, points[candidate] - start) >= 0f && Cross2(end1 - end, points[candidate] - end) >= 0f && Cross2(start - end1, points[candidate] - end1) >= 0f)
                {
                    return false;
                }
            }

            return true;
        }

        private static float Cross2(Vector2 a, Vector2 b)
        {
            return (a.X * b.Y) - (a.Y * b.X);
        }

        /// <summary>
        /// Turns the vector a quarter turn clockwise and normalizes it, so (1,0) becomes (0,−1).
        /// Along a counterclockwise loop, that side is the outside.
        /// </summary>
        private static Vector2 RightNormal(Vector2 v)
        {
            return Vector2.Normalize(new Vector2(v.Y, -v.X));
        }

        /// <summary>
        /// Builds an orthonormal frame whose rows send local X, Y and Z to tangent, bitangent and
        /// axis, with center as the translation. The helper for the cross product switches from
        /// UnitY to UnitX when the axis is close to vertical, because crossing nearly parallel
        /// vectors would give an almost zero tangent.
        /// </summary>
        private static Matrix4x4 CapMatrix(Vector3 center, Vector3 axis)
        {
            Vector3 normal = Vector3.Normalize(axis);
            Vector3 tangent = Vector3.Normalize(Vector3.Cross(MathF.Abs(normal.Y) < NumericConstants.avb(124) ? Vector3.UnitY : Vector3.UnitX, normal));
            Vector3 bitangent = Vector3.Cross(normal, tangent);
            return new Matrix4x4(tangent.X,
                tangent.Y,
                tangent.Z,
                0f,
                bitangent.X,
                bitangent.Y,
                bitangent.Z,
                0f,
                normal.X,
                normal.Y,
                normal.Z,
                0f,
                center.X,
                center.Y,
                center.Z,
                1f);
        }
    }
}
