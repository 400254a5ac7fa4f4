using System.Collections.Concurrent;

namespace RALBENOR.Rendering.Rhi;

using RALBENOR.Utils;

/// <summary>Per-IRhi registry of <see cref="SceneSharedResourceSet"/> bundles, keyed by <c>(OwnerType, variant)</c>.
/// Thread safety: <see cref="ConcurrentDictionary{TKey,TValue}"/> + <see cref="Lazy{T}"/> so each factory runs once per key.</summary>
public sealed class RhiSharedResourceCache
{
    private readonly IRhi _rhi;
    private readonly ConcurrentDictionary<(Type OwnerType, int Variant), Lazy<SceneSharedResourceSet>> _bundles = new();

    public RhiSharedResourceCache(IRhi rhi)
    {
        _rhi = rhi ?? throw new ArgumentNullException(nameof(rhi));
    }

    /// <summary>Returns the bundle for <paramref name="ownerType"/> with variant 0; factory invoked once per key.</summary>
    public SceneSharedResourceSet GetOrCreate(Type ownerType, Func<IRhi, SceneSharedResourceSet> factory)
        => GetOrCreate(ownerType, 0, factory);

    /// <summary>Feature-flag variant form; distinct <c>variant</c> values populate distinct entries against the same <paramref name="ownerType"/>.</summary>
    public SceneSharedResourceSet GetOrCreate(Type ownerType, int variant, Func<IRhi, SceneSharedResourceSet> factory)
    {
        if (ownerType is null)
        {
            throw new ArgumentNullException(nameof(ownerType));
        }

        if (factory is null)
        {
            throw new ArgumentNullException(nameof(factory));
        }

        var key = (ownerType, variant);
        // GetOrAdd may build several Lazy wrappers under a race, but only the stored one is ever
        // evaluated, so the factory runs at most once per successful key.
        var lazy = _bundles.GetOrAdd(key, _ => new Lazy<SceneSharedResourceSet>(() => factory(_rhi), LazyThreadSafetyMode.ExecutionAndPublication));

        try
        {
            return lazy.Value;
        }
        catch
        {
            // Removes only this exact Lazy, so a failed factory is retried on the next call
            // instead of caching the exception, and a newer entry added by another thread is left
            // alone.
            _bundles.TryRemove(new KeyValuePair<(Type, int), Lazy<SceneSharedResourceSet>>(key, lazy));
            throw;
        }
    }

    public int Count => _bundles.Count;

    internal void ReleaseAll()
    {
        // Snapshot before Clear so entries can be destroyed without iterating a dictionary that
        // other threads may still modify.
        var snapshot = _bundles.Values.ToArray();
        _bundles.Clear();

        var destroyed = 0;
        foreach (var lazy in snapshot)
        {
            // Skipping uncreated entries avoids running a factory just to destroy its result.
            if (!lazy.IsValueCreated)
            {
                continue;
            }

            var bundle = lazy.Value;
            // Pipeline is destroyed before the shaders it was built from; each destroy is isolated
            // so one failure cannot leak the rest.
            try { _rhi.Destroy(bundle.Pipeline); } catch { }
            try { _rhi.Destroy(bundle.Ps); } catch { }
            try { _rhi.Destroy(bundle.Vs); } catch { }
            try { _rhi.Destroy(bundle.Sampler); } catch { }
            destroyed++;
        }

        if (destroyed > 0)
        {
            ClaudeDebugLog.Write(
                $"[rhi-cache] (backend={_rhi.BackendKind}) cleared {destroyed} mappings on IRhi.Dispose");
        }
    }
}

/// <summary>RHI scene state shared across every renderer. Owned by <see cref="RhiSharedResourceCache"/>; do not destroy.</summary>
public sealed record SceneSharedResourceSet(
    ShaderHandle   Vs,
    ShaderHandle   Ps,
    PipelineHandle Pipeline,
    SamplerHandle  Sampler);
