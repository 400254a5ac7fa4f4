using System.Collections.Concurrent;
using RALBENOR.Rendering.Rhi;

namespace RALBENOR.Rendering.Scenes;

/// <summary>
/// Process-wide cache of RHI handles shared by all instances of a given scene type.
/// Keyed by <c>Type</c> to avoid cross-assembly collisions.
/// Safe on slot change: old and new scenes of the same type reuse the cached set.
///
/// Design note: this is a simple ConcurrentDictionary keyed by Type.
/// </summary>
public static class SceneSharedResources
{
    private static readonly ConcurrentDictionary<Type, SceneSharedResourceSet> _table = new();

    public static SceneSharedResourceSet GetOrCreate(
        Type sceneType,
        IRhi rhi,
        Func<IRhi, SceneSharedResourceSet> factory)
    {
        ArgumentNullException.ThrowIfNull(sceneType);
        ArgumentNullException.ThrowIfNull(rhi);
        ArgumentNullException.ThrowIfNull(factory);

        // GetOrAdd may run the factory more than once when two threads race on the same type; only
        // one result is stored and the losing set is never destroyed.
        return _table.GetOrAdd(sceneType, _ => factory(rhi));
    }

    public static void DisposeAll(IRhi rhi)
    {
        ArgumentNullException.ThrowIfNull(rhi);

        // Snapshot before clearing so the loop destroys exactly the sets that were cached; sets
        // added after the clear stay in the table.
        SceneSharedResourceSet[] all = [.. _table.Values];
        _table.Clear();

        foreach (SceneSharedResourceSet set in all)
        {
            // Pipeline goes first, then shaders and sampler; each destroy is isolated so one
            // failure does not leak the remaining handles.
            try { rhi.Destroy(set.Pipeline); } catch { /* best-effort */ }
            try { rhi.Destroy(set.Ps); } catch { }
            try { rhi.Destroy(set.Vs); } catch { }
            try { rhi.Destroy(set.Sampler); } catch { }
        }

        RALBENOR.Utils.ClaudeDebugLog.Write($"[SceneSharedResources] DisposeAll → sets={all.Length}");
    }

    /// <summary>Clears the cache without disposing the cached handles.</summary>
    internal static void ForTestClear() => _table.Clear();

    /// <summary>Number of cached shared resource sets (one per scene type).</summary>
    public static int Count => _table.Count;
}
