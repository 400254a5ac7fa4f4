/*
 * A moving-head fixture model is built from a GLB whose named nodes form a Yoke, Head and Lens
 * chain. Load finds those nodes and checks their ancestry and axis alignment. It then measures the
 * two vertical arm lengths from world translations and assigns every mesh node a joint from its
 * ancestry. It records radii of glass and cone meshes, and when lens meshes named Cell_N exist it
 * numbers and tags them so the model is built through WithCells. The second overload loads at
 * authored size and rescales so the yoke has a requested width.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Numerics;
using SharpGLTF.Schema2;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// Loads <see cref="FixtureModel"/> from a GLB file.
/// </summary>
public static class GltfFixtureModel
{
    public const string YokeNode = "Yoke";
    public const string HeadNode = "Head";
    public const string LensNode = "Lens";
    public const string MountNode = "Mount";
    public const string StretchEndNode = "StretchEnd";
    /// <summary>
    /// This is the horizontal offset allowed per unit of vertical drop between pivots, 1%.
    /// </summary>
    const float ContactTolerance = 0.01f;
    public const string CellPrefix = "Cell_";

    /// <summary>
    /// Reads a GLB and builds the fixture from its named nodes. Each mesh is assigned
    /// to a joint by its ancestry.
    /// </summary>
    public static FixtureModel Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var root = GltfSceneHelpers.ReadModel(stream);
        var nodes = GltfSceneHelpers.FlattenScene(root);
        var yoke = GltfSceneHelpers.FindRequiredNode(nodes, YokeNode, nameof(YokeNode));
        var head = GltfSceneHelpers.FindRequiredNode(nodes, HeadNode, nameof(HeadNode));
        var lens = GltfSceneHelpers.FindRequiredNode(nodes, LensNode, nameof(LensNode));
        // Mount and StretchEnd are optional and give null when absent, but a duplicated name still
        // throws.
        var mount = GltfSceneHelpers.FindUniqueNode(nodes, MountNode, nameof(MountNode));
        var stretchEnd = GltfSceneHelpers.FindUniqueNode(nodes, StretchEndNode, nameof(StretchEndNode));
        Require(Descends(head, yoke), $"{LensNode} must descend from {HeadNode}");
        Require(Descends(lens, head), $"{HeadNode} must descend from {MountNode}");
        // Each axis test needs the node's local axis within about 0.08 degrees of the matching
        // world axis, because the cosine must exceed 0.999999.
        Require(YawsAboutY(yoke), $"{HeadNode} must yaw about its Y axis");
        Require(PitchesAboutX(head), $"{LensNode} must pitch about its X axis");

        var yokePoint = yoke.WorldMatrix.Translation;
        var headPoint = head.WorldMatrix.Translation;
        // Yoke at (0,2,0) and head at (0.005,1.5,0) give a delta of (-0.005,0.5,0). The offset
        // 0.005 is within 0.01×0.5, so this passes with a length of 0.5.
        var headLength = Distance(yokePoint, headPoint, "Head→Lens");
        var mountLength = Distance(headPoint, lens.WorldMatrix.Translation, "Mount collar→Lens");

        var parts = new List<GltfSceneHelpers.MeshEntry>();
        foreach (var node in nodes)
        {
            if (node.Mesh is null) continue;
            // The Head test comes first because meshes under Head also descend from Yoke. A mesh
            // under Head goes to Lens, one under Yoke only goes to Head, and anything else goes to
            // Mount.
            var joint = Descends(node, head) ? FixtureJoint.Lens
                      : Descends(node, yoke) ? FixtureJoint.Head
                      : FixtureJoint.Mount;
            // Lens parts are placed relative to the head pivot; Head and Mount parts are placed
            // relative to the yoke pivot.
            var origin = joint == FixtureJoint.Lens ? headPoint : yokePoint;
            GltfSceneHelpers.AppendParts(parts, node, joint, origin);
        }
        Require(parts.Exists(static p => p.Joint == FixtureJoint.Head), $"{HeadNode} must own a mesh");
        Require(parts.Exists(static p => p.Joint == FixtureJoint.Lens), $"{LensNode} must own a mesh");
        var authored = ImmutableArray.CreateBuilder<FixturePart>(parts.Count);
        var mountRadius = 0f;
        var lensRadius = 0f;
        foreach (var part in parts)
        {
            var carried = part.Surface == FixtureSurface.OpticalGlass
                       || part.Surface == FixtureSurface.LightingTransport;
            if (carried)
            {
                foreach (var point in part.Vertices)
                {
                    // The radius is the distance of each stored vertex from the Y axis. The
                    // OpticalGlass maximum goes into mountRadius and the LightingTransport maximum
                    // into lensRadius.
                    var radius = MathF.Sqrt(point.X * point.X + point.Z * point.Z);
                    if (part.Surface == FixtureSurface.OpticalGlass)
                        mountRadius = MathF.Max(mountRadius, radius);
                    else
                        lensRadius = MathF.Max(lensRadius, radius);
                }
            }
            authored.Add(part.ToFixturePart());
        }
        // With no glass vertices the cone radius is used instead. If both are zero, the check
        // below throws.
        if (mountRadius == 0f)
            mountRadius = lensRadius;
        // Cells rewrites entries in the builder by index, so it must run after every part is added
        // and before MoveToImmutable. This works because authored holds the parts in the same
        // order.
        var cells = Cells(parts, authored);
        Require(mountRadius > 0f,
            $"{HeadNode} mesh must surround zero elevation, whose local X axis is horizontal");
        // The yoke's parent name is used when it is non-empty; otherwise the yoke's own name is
        // used.
        var sourceName = yoke.VisualParent?.Name is { Length: > 0 } group ? group : yoke.Name;
        return cells is null
            ? new FixtureModel(sourceName!, authored.MoveToImmutable(), headLength,
                mountLength, mountRadius,
                mount is null ? null : mount.WorldMatrix.Translation - yokePoint,
                stretchEnd is null ? null : stretchEnd.WorldMatrix.Translation - headPoint)
            : FixtureModel.WithCells(sourceName!, authored.MoveToImmutable(),
                headLength, mountLength, mountRadius, mount is null ? null
                    : mount.WorldMatrix.Translation - yokePoint,
                stretchEnd is null ? null : stretchEnd.WorldMatrix.Translation - headPoint,
                cells.Value.Centers, cells.Value.ApertureRadius);
    }

    /// <summary>Loads the fixture and scales it so that the yoke spans <paramref name="targetWidth"/>.</summary>
    public static FixtureModel Load(Stream stream, float targetWidth)
    {
        // Zero, negative values, negative infinity, NaN and positive infinity are all rejected.
        if (targetWidth is <= 0f or float.NaN or float.PositiveInfinity)
            throw new ArgumentOutOfRangeException(nameof(targetWidth), targetWidth,
                "Authored GLB scale divisor must be finite and positive.");
        var authored = Load(stream);
        var width = authored.YokeBounds.Max.X - authored.YokeBounds.Min.X;
        // A yoke 0.4 wide with a target of 0.2 is scaled by 0.5.
        return authored.Scaled(targetWidth / width);
    }

    static bool YawsAboutY(Node node) =>
        Vector3.Dot(Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, node.WorldMatrix)),
            Vector3.UnitY) > 0.999999f;

    static bool PitchesAboutX(Node node) =>
        Vector3.Dot(Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, node.WorldMatrix)),
            Vector3.UnitX) > 0.999999f;

    /// <summary>
    /// Numbers the lens cells, tags their vertices with the cell position and returns the
    /// cell centers and the largest cell radius, or null when there are no cells.
    /// </summary>
    static (ImmutableArray<Vector3> Centers, float ApertureRadius)? Cells(
        List<GltfSceneHelpers.MeshEntry> parts,
        ImmutableArray<FixturePart>.Builder authored)
    {
        // An index of 0 marks a part that is not a cell, because cell numbers start at 1.
        var cellIndex = new int[parts.Count];
        var count = 0;
        for (var i = 0; i < parts.Count; i++)
            if (parts[i].Surface == FixtureSurface.OpticalGlass
             && parts[i].Joint == FixtureJoint.Lens
             && CellIndex(parts[i].Name) is int index)
            {
                cellIndex[i] = index;
                // Count is the highest cell number seen, not how many cells exist; gaps are caught
                // below.
                count = Math.Max(count, index);
            }
        if (count == 0)
            return null;

        var centers = new Vector3[count];
        var seen = new bool[count];
        // This holds the largest distance of any cell vertex from its own center, across all
        // cells.
        var lar = 0f;
        for (var i = 0; i < parts.Count; i++)
        {
            if (cellIndex[i] == 0) continue;
            var c = cellIndex[i] - 1;
            Require(!seen[c], $"Lightbox cell {cellIndex[i]} appears more than once");
            seen[c] = true;
            var positions = parts[i].Vertices;
            var center = Vector3.Zero;
            foreach (var p in positions) center += p;
            // The center is the plain average of the vertices.
            center /= positions.Length;
            centers[c] = center;
            foreach (var p in positions) lar = MathF.Max(lar, Vector3.Distance(p, center));
            var along = ImmutableArray.CreateBuilder<float>(positions.Length);
            for (var v = 0; v < positions.Length; v++)
                along.Add(c + 0.5f);
            authored[i] = authored[i] with { Mesh = authored[i].Mesh with { Along = along.MoveToImmutable() } };
        }
        // Cell_1 and Cell_3 without Cell_2 leave slot 1 unfilled and throw.
        Require(Array.TrueForAll(seen, static seen => seen), $"Lightbox must contain cells Cell_1...Cell_{count}");
        return (ImmutableArray.Create(centers), lar);
    }

    static int? CellIndex(string name)
    {
        // The last occurrence of the prefix is matched case-insensitively, and digits stop at the
        // first dot. "Lens_Cell_12.001" gives 12.
        var token = name.LastIndexOf(GltfFixtureModel.CellPrefix, StringComparison.OrdinalIgnoreCase);
        if (token < 0) return null;
        var digits = name.AsSpan(token + GltfFixtureModel.CellPrefix.Length);
        var separator = digits.IndexOf('.');
        if (separator >= 0) digits = digits[..separator];
        // NumberStyles.None rejects signs and whitespace, and zero is refused, so "Cell_0" and
        // "Cell_x" both give null.
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value : null;
    }

    static float Distance(Vector3 from, Vector3 to, string name)
    {
        var delta = from - to;
        // The first point must lie above the second and be nearly straight above it. The returned
        // length is only the vertical drop.
        Require(delta.Y > 0f
             && MathF.Sqrt(delta.X * delta.X + delta.Z * delta.Z) <= ContactTolerance * delta.Y,
            name);
        return delta.Y;
    }

    static bool Descends(Node node, Node other) => GltfSceneHelpers.IsWithinSubtree(node, other);

    static void Require(bool condition, string message) => GltfSceneHelpers.ThrowIfFalse(condition, message);
}
