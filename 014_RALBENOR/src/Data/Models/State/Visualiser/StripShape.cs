using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace RALBENOR.Data.Models.State.Visualiser;

/// <summary>
/// A strip fixture's <c>shape_points</c>: an ordered polyline of body-local LX, LY points, centred on their
/// bounding box and rounded to three decimals. The vertex order is path order and is preserved.
/// </summary>
public sealed class StripShape : IEquatable<StripShape>
{
    private const int MinimumVertices = 2;

    private const int RoundingDigits = 3;

    private readonly ImmutableArray<Vector2> _points;

    private StripShape(ImmutableArray<Vector2> points) =>
        _points = points;

    /// <summary>The polyline as immutable body-local LX, LY coordinates.</summary>
    public ImmutableArray<Vector2> Points => _points;

    /// <summary>The number of points on the polyline.</summary>
    public int Count => Points.Length;

    /// <summary>
    /// Fits an authored polyline into the body-local frame: Y is mirrored, the points are centred, scaled so one
    /// unit is the median edge length and rotated so their principal axis lies along X, running from left to right.
    /// Null when there are fewer than two vertices, any vertex is not finite, or every edge has zero length.
    /// </summary>
    public static StripShape FromLayout(IReadOnlyList<Vector2> layout)
    {
        if (layout == null) throw new ArgumentNullException(nameof(layout));
        // Too few vertices gives null rather than an exception. Only a null list throws.
        if (layout.Count < MinimumVertices) return null;

        // The layout's Y runs downward; mirror it so the body is Y-up.
        var vertices = new Vector2[layout.Count];
        for (var i = 0; i < vertices.Length; ++i)
        {
            var point = layout[i];
            if (!float.IsFinite(point.X) || !float.IsFinite(point.Y)) return null;
            vertices[i] = new Vector2(point.X, -point.Y);
        }

        // Scale reference: the median edge length, falling back to the longest edge.
        var edgeLengths = new float[vertices.Length - 1];
        // With n vertices there are n - 1 edges, and there is at least one because n is at least
        // 2.
        for (var i = 1; i < vertices.Length; ++i) edgeLengths[i - 1] = Vector2.Distance(vertices[i - 1], vertices[i]);
        Array.Sort(edgeLengths);

        // With an even count this picks the upper middle edge, so four sorted edges use index 2.
        var scale = edgeLengths[edgeLengths.Length / 2];
        // The negated comparison also catches NaN, for example from overflow. A zero median,
        // caused by repeated points, falls back to the longest edge.
        if (!(scale > 1e-9f)) scale = edgeLengths[edgeLengths.Length - 1];
        // If even the longest edge is zero, every vertex coincides and no axis exists.
        if (!(scale > 1e-9f)) return null;

        var centroid = Vector2.Zero;
        foreach (var vertex in vertices) centroid += vertex;
        // This is the mean of the vertices and is used only for fitting. FromMirroredPoints
        // re-centres the result on its bounding box.
        centroid /= vertices.Length;

        // The principal axis of the vertices, no matter what order they were committed in.
        var sxx = 0f;
        var syy = 0f;
        var sxy = 0f;
        foreach (var vertex in vertices)
        {
            var offset = vertex - centroid;
            sxx += offset.X * offset.X;
            syy += offset.Y * offset.Y;
            sxy += offset.X * offset.Y;
        }

        // Rotate the principal axis onto X.
        var (sine, cosine) = MathF.SinCos(-0.5f * MathF.Atan2(2f * sxy, sxx - syy));
        for (var i = 0; i < vertices.Length; ++i)
        {
            var local = (vertices[i] - centroid) / scale;
            vertices[i] = new Vector2(local.X * cosine - local.Y * sine, local.X * sine + local.Y * cosine);
        }

        // Turn by half a revolution when needed so the path runs from left to right.
        if (vertices[0].X > vertices[vertices.Length - 1].X)
        {
            // Negating both coordinates is a half-turn, not a mirror, so the strip's handedness is
            // kept.
            for (var i = 0; i < vertices.Length; ++i) vertices[i] = -vertices[i];
        }

        // This step also re-centres on the bounding box and rounds to three decimals.
        return FromMirroredPoints(vertices);
    }

    /// <summary>
    /// Builds a StripShape from body-local points with no fitting beyond centring and rounding; null for fewer
    /// than two points or a non-finite coordinate.
    /// </summary>
    public static StripShape Of(IReadOnlyList<Vector2> points)
    {
        if (points == null) throw new ArgumentNullException(nameof(points));
        if (points.Count < MinimumVertices) return null;

        var copy = new Vector2[points.Count];
        for (var i = 0; i < copy.Length; i++)
        {
            if (!float.IsFinite(points[i].X) || !float.IsFinite(points[i].Y)) return null;
            copy[i] = points[i];
        }

        // The points are taken as already Y-up and body-local, so only centring and rounding
        // apply.
        return FromMirroredPoints(copy);
    }

    /// <summary>
    /// Parses the stored <c>shape_points</c> text: semicolon-separated "x,y" vertices under the invariant
    /// culture, the form ToText writes. A vertex that is not two finite floats, or fewer than two vertices,
    /// is malformed (null).
    /// </summary>
    public static StripShape Parse(string text)
    {
        // Null, empty or whitespace-only text is treated as malformed and gives null rather than
        // an exception.
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Empty tokens from doubled or trailing semicolons are dropped, so "1,2;;3,4;" yields two
        // vertices.
        var tokens = text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length < MinimumVertices) return null;

        var builder = ImmutableArray.CreateBuilder<Vector2>(tokens.Length);
        foreach (var token in tokens)
        {
            // Whitespace around each number is allowed; a third component is malformed.
            var separator = token.IndexOf(',');
            // A separator at or before index 0 rejects a token with no comma or an empty x. With a
            // second comma, the text after the first comma fails to parse as y.
            if (separator <= 0
                || !float.TryParse(token.AsSpan(0, separator), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(token.AsSpan(separator + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || !float.IsFinite(x) || !float.IsFinite(y)) return null;

            builder.Add(new Vector2(x, y));
        }

        // Parsed points are kept exactly as stored, without re-centring or rounding, so ToText
        // reproduces the values that were read.
        return new StripShape(builder.MoveToImmutable());
    }

    /// <summary>Serialises as semicolon-separated "x,y" pairs under the invariant culture (the inverse of Parse).</summary>
    public string ToText()
    {
        var text = new StringBuilder(Points.Length * 12);
        foreach (var point in Points)
        {
            if (text.Length > 0) text.Append(';');

            // Default float formatting writes the shortest text that round-trips, so Parse
            // restores the same floats.
            text.Append(point.X.ToString(CultureInfo.InvariantCulture))
                .Append(',')
                .Append(point.Y.ToString(CultureInfo.InvariantCulture));
        }

        return text.ToString();
    }

    // Centres the points on their bounding box and rounds them.
    private static StripShape FromMirroredPoints(Vector2[] points)
    {
        var min = new Vector2(float.PositiveInfinity);
        var max = new Vector2(float.NegativeInfinity);
        foreach (var point in points)
        {
            min = Vector2.Min(min, point);
            max = Vector2.Max(max, point);
        }

        // For example, x spanning -1 to 3 has centre 1 and becomes -2 to 2.
        var centre = (min + max) * 0.5f;

        var builder = ImmutableArray.CreateBuilder<Vector2>(points.Length);
        foreach (var point in points)
            builder.Add(new Vector2(
                Normalise(point.X - centre.X),
                Normalise(point.Y - centre.Y)));

        return new StripShape(builder.MoveToImmutable());
    }

    private static float Normalise(float value)
    {
        var rounded = MathF.Round(value, RoundingDigits);
        // Rounding a tiny negative value yields negative zero, and returning the literal 0f keeps
        // "-0" out of ToText.
        return rounded == 0f ? 0f : MathF.Round(value, RoundingDigits);
    }

    /// <summary>Value equality: the same polyline.</summary>
    public bool Equals(StripShape other) =>
        other != null && (ReferenceEquals(this, other) || Points.AsSpan().SequenceEqual(other.Points.AsSpan()));

    /// <inheritdoc />
    public override bool Equals(object obj) => Equals(obj as StripShape);

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Hashing the length and then each point in order makes the hash order-sensitive, matching
        // Equals, so a reversed path is a different shape.
        hash.Add(Points.Length);
        foreach (var point in Points) hash.Add(point);

        return hash.ToHashCode();
    }

    /// <summary>Value equality between shapes; null matches null.</summary>
    public static bool operator ==(StripShape a, StripShape b) => a is null ? b is null : a.Equals(b);

    /// <summary>Value inequality between shapes.</summary>
    public static bool operator !=(StripShape a, StripShape b) => !(a == b);
}
