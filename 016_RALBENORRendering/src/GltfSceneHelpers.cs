/*
 * Helpers here read a glTF scene through SharpGLTF. They flatten the default scene into a node
 * list, find nodes by exact name while enforcing uniqueness, and test ancestry by walking parent
 * links. They also gather the mesh nodes under a given node into fixture parts and pick a surface
 * kind from material names. Validation failures are raised as InvalidDataException, so callers see
 * every kind of malformed input as the same exception type.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Numerics;
using RALBENOR.Rendering.Stage;
using SharpGLTF.Schema2;

/// <summary>
/// Scene lookups and mesh collection shared by the fixture loaders.
/// </summary>
internal static partial class GltfSceneHelpers
{
    /// <summary>
    /// A missing default scene throws instead of falling back to some other scene in the file.
    /// </summary>
    public static List<Node> FlattenScene(ModelRoot root) =>
        new(Node.Flatten((root.DefaultScene ?? throw new InvalidDataException("Authored GLB has no default scene."))));

    public static Node FindRequiredNode(List<Node> nodes, string name, string role)
    {
        // Absence becomes an exception here, and a duplicated name still throws from the
        // uniqueness check.
        var node = FindUniqueNode(nodes, name, role);
        return node ?? throw new InvalidDataException(
            $"Authored GLB node '{name}' for {role} is missing.");
    }

    public static Node? FindUniqueNode(List<Node> nodes, string name, string role)
    {
        Node? match = null;
        // The whole list is scanned rather than stopping at the first hit, so a second node with
        // the same name is detected. Names compare ordinally and case-sensitively, and role only
        // feeds the error message.
        foreach (var node in nodes)
        {
            if (node.Name == name)
            {
                ThrowIfFalse(match == null, $"Authored GLB node '{name}' for {role} must be unique.");
                match = node;
            }
        }
        return match;
    }

    public static bool IsWithinSubtree(Node node, Node ancestor)
    {
        // The walk starts at the node itself, so a node counts as within its own subtree. It ends
        // when a node with a null VisualParent is reached.
        for (var current = node; current != null; current = current.VisualParent)
            if (ReferenceEquals(current, ancestor)) return true;
        return false;
    }

    /// <summary>
    /// Collects every mesh below the given node as mount parts, relative to that node's origin.
    /// </summary>
    public static ImmutableArray<FixturePart> CollectJointParts(List<Node> nodes, Node node)
    {
        var parts = new List<MeshEntry>();
        // The origin is only the translation of the node's world matrix; the node's rotation and
        // scale are not part of it.
        var origin = node.WorldMatrix.Translation;
        // The node itself is included if it carries a mesh, and every collected part is tagged
        // Mount whatever its depth.
        foreach (var candidate in nodes)
            if (candidate.Mesh is not null && IsWithinSubtree(candidate, node))
                AppendParts(parts, candidate, FixtureJoint.Mount, origin);
        ThrowIfFalse(parts.Count > 0, $"{node.Name} must own a mesh");
        // Capacity equals the final count, which MoveToImmutable requires.
        var authored = ImmutableArray.CreateBuilder<FixturePart>(parts.Count);
        foreach (var part in parts)
            authored.Add(part.ToFixturePart());
        return authored.MoveToImmutable();
    }

    public static (FixtureSurface Surface, Vector3 BaseColor) ClassifySurface(Material? material)
    {
        if (material is null)
            return (FixtureSurface.Opaque, Vector3.One);
        // A missing material or BaseColor channel yields white. Alpha is dropped.
        var color = material.FindChannel("BaseColor")?.Color ?? Vector4.One;
        var rgb = new Vector3(color.X, color.Y, color.Z);
        var name = material.Name ?? string.Empty;
        // The "cone" test runs first, so "lens_cone" is LightingTransport. "ClearLens" is
        // ClearPane, "Lens" is OpticalGlass, and any other name is Opaque.
        if (name.Contains("cone", StringComparison.OrdinalIgnoreCase))
            return (FixtureSurface.LightingTransport, rgb);
        if (!name.Contains("lens", StringComparison.OrdinalIgnoreCase))
            return (FixtureSurface.Opaque, rgb);
        return (name.Contains("clear", StringComparison.OrdinalIgnoreCase)
                    ? FixtureSurface.ClearPane
                    : FixtureSurface.OpticalGlass,
                rgb);
    }

    public static void ThrowIfFalse(bool condition, string message)
    {
        if (!condition) throw new InvalidDataException(message);
    }

    /// <summary>One mesh entry, carried between scene load and cells.</summary>
    internal sealed record MeshEntry(
        string Name, FixtureJoint Joint, FixtureSurface Surface, Vector3 Position,
        Vector3[] Vertices, ImmutableArray<Vector3> Normals, ImmutableArray<uint> Indices)
    {
        /// <summary>
        /// The collection expression copies Vertices into the mesh. The aperture radius is always
        /// the shared FixtureModel constant.
        /// </summary>
        public FixturePart ToFixturePart() => new(
            Name, new MeshData([.. Vertices], Normals, Indices),
            Joint, Surface, Position, FixtureModel.IrisApertureRadius);
    }
}
