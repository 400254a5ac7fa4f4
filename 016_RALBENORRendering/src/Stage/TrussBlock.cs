using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// One straight run of truss, described only by where it starts and where it ends.
///
///     B end ─────────── A end
///
/// Its length, direction, bearing and sections are all worked out from those two points, so the
/// answer cannot contradict itself.
/// </summary>
public readonly record struct TrussBlock(Vector3 Start, Vector3 End)
{
    /// <summary>
    /// How many sections one truss is drawn as at most. Each is its own copy of the truss's mesh, so
    /// the ceiling keeps a very long truss from becoming an unbounded number of mesh instances.
    /// </summary>
    public const int MaxSections = 1000;

    /// <summary>π/180, a degree in the units the trig calls take.</summary>
    private const float DegToRad = MathF.PI / 180f;

    public float Length => Vector3.Distance(Start, End);

    /// <summary>
    /// The direction the truss runs, unit length. A zero-length truss, <code>Start == End</code>, has
    /// no direction to give and <c>+X</c> is used.
    /// </summary>
    public Vector3 Axis
    {
        get
        {
            Vector3 d = End - Start;
            float length = d.Length();
            // The finite check keeps an overflowed distance from giving a zero or NaN axis.
            return length > 0f && float.IsFinite(length) ? d / length : Vector3.UnitX;
        }
    }

    /// <summary>
    /// Bearing in degrees: <c>0</c> heading <c>+X</c>, growing as the truss turns toward <c>-Z</c>.
    /// Read back off the end points, so it cannot disagree with them. A truss with no horizontal run
    /// has no bearing, so <c>0</c>.
    /// </summary>
    public float HeadingDegrees
    {
        get
        {
            Vector3 d = End - Start;
            // Squared plan length below 1e-12, about a micrometre of run, counts as vertical.
            if (d.X * d.X + d.Z * d.Z <= 1e-12f)
            {
                return 0f;
            }

            float heading = MathF.Atan2(-d.Z, d.X) / DegToRad;
            if (heading < 0f)
            {
                return heading + 360f;
            }

            // Rounding can land exactly on 360 after adding it to a tiny negative angle; that is
            // folded back to 0 to keep the range [0, 360).
            return heading >= 360f ? 0f : heading;
        }
    }

    /// <summary>
    /// How many sections this truss is drawn as: one per <paramref name="sectionLength"/> metres,
    /// rounded, at least two and capped at <see cref="MaxSections"/>.
    /// </summary>
    public int SectionCount(float sectionLength)
    {
        // A length of 0 or a section length of 0 still gives two sections; NaN from 0/0 fails the
        // cap test and casts to an undefined int, which Math.Max lifts only if it comes out below
        // two. Example: 7.4 m at 2 m rounds 3.7 to 4 sections.
        float raw = MathF.Round(Length / sectionLength);
        return raw >= MaxSections ? MaxSections : Math.Max(2, (int)raw);
    }

    /// <summary>
    /// This truss turned to <paramref name="headingDegrees"/> about its centre, keeping its plan length
    /// and the height of each end.
    /// </summary>
    public TrussBlock TurnedTo(float headingDegrees)
    {
        Vector3 center = (Start + End) * 0.5f;
        // Only the plan run is kept, so a vertical truss has half = 0 and collapses both ends onto
        // the centre in plan.
        float half = new Vector2(End.X - Start.X, End.Z - Start.Z).Length() * 0.5f;
        (float sin, float cos) = MathF.SinCos(PlanAngle.Wrap(headingDegrees) * DegToRad);
        // The offset's -sin on Z matches HeadingDegrees, which grows toward -Z, so a turned truss
        // reads back the heading it was given.
        var offset = new Vector3(cos * half, 0f, -sin * half);
        // Each end keeps its own height, so a sloped truss stays sloped after turning.
        return new TrussBlock(center with { X = center.X - offset.X, Z = center.Z - offset.Z }
                                  with
                              { Y = Start.Y },
            center with { X = center.X + offset.X, Z = center.Z + offset.Z } with { Y = End.Y });
    }

    /// <summary>
    /// The point <paramref name="offset"/> metres along this truss from its <see cref="Start"/>,
    /// clamped to its <see cref="Length"/>. A truss with no length gives <see cref="Start"/> back.
    /// </summary>
    public Vector3 PointAt(float offset)
    {
        float length = Length;
        if (length <= 0f || !float.IsFinite(length))
        {
            return Start;
        }

        // A NaN offset is read as the start; Math.Clamp alone would pass NaN through.
        return Start + Axis * Math.Clamp(float.IsNaN(offset) ? 0f : offset, 0f, length);
    }

    /// <summary>
    /// The transform of section <paramref name="index"/> of <see cref="SectionCount"/> at
    /// <paramref name="sectionLength"/>: stretched along the truss and centred on its share of the
    /// run. Built in the plane the truss runs in, so a sloped truss draws sloped.
    /// </summary>
    public Matrix4x4 Section(int index, float sectionLength)
    {
        int count = SectionCount(sectionLength);
        Vector3 span = End - Start;
        float length = span.Length();
        Vector3 along = length > 0f ? span / length : Vector3.UnitX;
        // A vertical truss has no sideways direction of its own, so +Z is used.
        Vector3 across = Vector3.Cross(along, Vector3.UnitY);
        across = across.LengthSquared() > 1e-12f ? Vector3.Normalize(across) : Vector3.UnitZ;
        // across and along are unit and perpendicular, so up is unit too and the three rows form
        // an orthonormal frame before the scale on X.
        Vector3 up = Vector3.Cross(across, along);

        // Sections are stretched so the rounded count exactly fills the run: 7.4 m as 4 sections
        // of 2 m scales each by 0.925.
        float scale = length > 0f ? length / (count * sectionLength) : 1f;
        // Each section sits at the middle of its equal share, so index 0 of 4 is at 12.5% of the
        // span.
        Vector3 point = Start + span * ((index + 0.5f) / count);
        Vector3 axisX = along * scale;
        return new Matrix4x4(axisX.X, axisX.Y, axisX.Z, 0,
                             up.X, up.Y, up.Z, 0,
                             across.X, across.Y, across.Z, 0,
                             point.X, point.Y, point.Z, 1);
    }
}
