using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Data.Enums;

namespace RALBENOR.Rendering.Stage.Visualiser;

/// <summary>How the camera sees a fixture that is being dropped onto the scene.</summary>
/// <param name="TowardViewer">The direction that points toward the viewer.</param>
/// <param name="FromAbove">Whether the camera is overhead, looking down.</param>
public readonly record struct DropView(Vector3 TowardViewer, bool FromAbove = false);

/// <summary>Where a dropped fixture rests against the scene beneath it.</summary>
/// <param name="LowestBelowPoint">The lowest point of the scene beneath the fixture.</param>
/// <param name="Standing">Whether the fixture stands. A floor stand rests on its feet, a hung fixture on its body.</param>
/// <param name="Stood">Whether the fixture rests on a block.</param>
public readonly record struct DropFixture(float LowestBelowPoint, bool Standing = false, bool Stood = false);

/// <summary>
///     The corners of fixtures and blocks as seen from one viewpoint, for fitting them into the camera's view.
/// </summary>
public sealed partial class FramedModels
{
    /// <summary>
    /// Private so that every framing is built through a factory that works out the angles and
    /// corners together.
    /// </summary>
    private FramedModels(
        VisualiserViewpoint view,
        (float Azimuth, float Elevation) angles,
        ImmutableArray<Vector3> corners,
        ImmutableArray<Vector3> drawn,
        Vector3 middle)
    {
        View = view;
        Angles = angles;
        Corners = corners;
        Drawn = drawn;
        Middle = middle;
    }

    /// <summary>Whether there are no corners to frame.</summary>
    public bool IsEmpty => Corners.IsEmpty;

    /// <summary>The viewpoint these corners were taken from.</summary>
    public VisualiserViewpoint View { get; }

    /// <summary>The angles <see cref="View" /> resolves to.</summary>
    public (float Azimuth, float Elevation) Angles { get; }

    /// <summary>The padded corners of every framed block.</summary>
    public ImmutableArray<Vector3> Corners { get; }

    /// <summary>The points of what is drawn, in world space.</summary>
    public ImmutableArray<Vector3> Drawn { get; }

    /// <summary>The point the framing centres on.</summary>
    public Vector3 Middle { get; }

    /// <summary>Frames the fixtures and blocks from the fixed angles of <paramref name="view" />.</summary>
    public static FramedModels Of(
        VisualiserViewpoint view,
        IReadOnlyList<StageFixture> fixtures,
        IReadOnlyList<FixtureBounds>? blocks = null)
    {
        // The angles come from the viewpoint's fixed values, so the same viewpoint always frames
        // the same way.
        return Of(view, OrbitCamera.AnglesOf(view), fixtures, blocks);
    }

    /// <summary>
    ///     Adds one block's drawn points and its padded corners to the frame, growing the bounds; a block whose
    ///     bounds are not finite is skipped.
    /// </summary>
    private static void Stamp(
        in FixtureBounds box, ReadOnlySpan<Vector3> transportCorners, in Matrix4x4 world,
        ImmutableArray<Vector3>.Builder corners, ImmutableArray<Vector3>.Builder drawn,
        ref Vector3 transportMin, ref Vector3 transportMax, Span<Vector3> scratch)
    {
        // A block with an infinite or NaN bound would poison the running min and max, so it adds
        // neither drawn points nor corners.
        if (!IsFinite(box.Min) || !IsFinite(box.Max))
        {
            return;
        }

        // Drawn points are added before the padding below, so they follow the block's own shape,
        // not its margin.
        foreach (var point in transportCorners)
        {
            drawn.Add(Vector3.Transform(point, world));
        }

        // The same margin pads every side, so the box grows by twice the margin along each axis.
        Vector3 margin = new(Constants.avb(14));
        Vector3 lo = box.Min - margin;
        Vector3 hi = box.Max + margin;
        transportMin = Vector3.Min(transportMin, lo);
        transportMax = Vector3.Max(transportMax, hi);

        // Scratch is read whole afterwards, so it must hold exactly eight points.
        FillCorners(lo, hi, world, scratch);
        foreach (var point in scratch)
        {
            corners.Add(point);
        }
    }

    /// <summary>Writes the eight corners of the box between <paramref name="min" /> and <paramref name="max" />, transformed.</summary>
    internal static void FillCorners(Vector3 min, Vector3 max, Matrix4x4 world, Span<Vector3> corners)
    {
        // The three low bits of i pick min or max per axis: bit 1 for X, bit 2 for Y, bit 4 for Z.
        // For example, i = 5 gives (max.X, min.Y, max.Z).
        for (int i = 0; i < 8; i++)
        {
            corners[i] = Vector3.Transform(new Vector3(
                (i & 1) == 0 ? min.X : max.X,
                (i & 2) == 0 ? min.Y : max.Y,
                (i & 4) == 0 ? min.Z : max.Z), world);
        }
    }

    /// <summary>The componentwise minimum of the points.</summary>
    private static Vector3 Floor(ReadOnlySpan<Vector3> points)
    {
        // Starting at float.MaxValue means an empty span returns float.MaxValue in every
        // component.
        var floor = new Vector3(float.MaxValue);
        foreach (var point in points)
        {
            floor = Vector3.Min(floor, point);
        }

        return floor;
    }

    /// <summary>The componentwise maximum of the points.</summary>
    private static Vector3 Ceiling(ReadOnlySpan<Vector3> points)
    {
        // Starting at float.MinValue means an empty span returns float.MinValue in every
        // component.
        var ceiling = new Vector3(float.MinValue);
        foreach (var point in points)
        {
            ceiling = Vector3.Max(ceiling, point);
        }

        return ceiling;
    }

    /// <summary>Whether every component of the point is finite.</summary>
    private static bool IsFinite(Vector3 point) =>
        float.IsFinite(point.X) && float.IsFinite(point.Y) && float.IsFinite(point.Z);
}
