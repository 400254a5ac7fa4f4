/*
 * Combines fixture parts into fewer parts by joining the meshes of every part that CanMerge
 * accepts against a group's first part. A flag per input index stops the outer pass from starting
 * a new group at a part an earlier group already took. Each group is sized in one pass. A second
 * pass then copies its positions, normals, optional Along values and rebased indices, repeating
 * the same selection test that AnyHasAlong also uses.
 */
using System.Collections.Immutable;
using System.Numerics;
using RALBENOR.Rendering.Stage;

/// <summary>Folds each run of mergeable fixture parts into one part with a combined mesh.</summary>
internal static partial class FixtureMerger
{
    public static ImmutableArray<FixturePart> MergeFixtureParts(ImmutableArray<FixturePart> parts)
    {
        ImmutableArray<FixturePart>.Builder merged = ImmutableArray.CreateBuilder<FixturePart>();
        // Set for every index a group has taken, so the outer loop only starts groups at parts no
        // group has taken yet.
        bool[] consumed = new bool[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (consumed[i])
            {
                continue;
            }

            FixturePart first = parts[i];
            int vertexCount = 0;
            int indexCount = 0;
            for (int j = i; j < parts.Length; j++)
            {
                if (j == i || CanMerge(first, parts[j]))
                {
                    consumed[j] = true;
                    vertexCount += parts[j].Mesh.Positions.Length;
                    indexCount += parts[j].Mesh.Indices.Length;
                }
            }

            // Equal counts mean no other part added any vertices, so the first part is kept as it
            // is rather than copied.
            if (vertexCount == first.Mesh.Positions.Length)
            {
                merged.Add(first);
            }
            else
            {
                ImmutableArray<Vector3>.Builder positions = ImmutableArray.CreateBuilder<Vector3>(vertexCount);
                ImmutableArray<Vector3>.Builder normals = ImmutableArray.CreateBuilder<Vector3>(vertexCount);
                ImmutableArray<uint>.Builder indices = ImmutableArray.CreateBuilder<uint>(indexCount);
                // Along is built only when some mesh in the group carries it. Meshes without it
                // get 0 for each of their vertices, so the array keeps one value per position.
                ImmutableArray<float>.Builder? along =
                    AnyHasAlong(parts, i, first) ? ImmutableArray.CreateBuilder<float>(vertexCount) : null;
                for (int j = i; j < parts.Length; j++)
                {
                    if (j == i || CanMerge(first, parts[j]))
                    {
                        MeshData mesh = parts[j].Mesh;
                        // Indices are offset by the number of vertices already copied: if the
                        // first mesh has 4 vertices, a second mesh's index 2 becomes 6.
                        uint baseVertex = (uint)positions.Count;
                        positions.AddRange(mesh.Positions);
                        normals.AddRange(mesh.Normals);
                        if (along != null)
                        {
                            for (int v = 0; v < mesh.Positions.Length; v++)
                            {
                                along.Add(mesh.Along.IsDefaultOrEmpty ? 0f : mesh.Along[v]);
                            }
                        }

                        foreach (uint index in mesh.Indices)
                        {
                            indices.Add(baseVertex + index);
                        }
                    }
                }

                // MoveToImmutable needs each builder filled exactly to the capacity given above,
                // so every mesh's normals must match its positions in length. The merged part
                // keeps the first part's name, joint, surface and colour.
                merged.Add(first with
                {
                    Mesh = new MeshData(positions.MoveToImmutable(), normals.MoveToImmutable(), indices.MoveToImmutable())
                    {
                        Along = along == null ? default : along.MoveToImmutable(),
                    },
                });
            }
        }

        return merged.ToImmutable();
    }

    private static bool AnyHasAlong(ImmutableArray<FixturePart> parts, int start, FixturePart first)
    {
        for (int j = start; j < parts.Length; j++)
        {
            if (j == start || CanMerge(first, parts[j]))
            {
                if (!parts[j].Mesh.Along.IsDefaultOrEmpty)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
