using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// O(1) fader lookup over a <see cref="ImmutableListWithValueSemantics{T}"/> snapshot, memoised
/// per wrapper instance. Snapshots are immutable, so the cached dictionary is valid for the
/// snapshot's lifetime; a changed fader produces a NEW wrapper and the cache regrows for it,
/// and the <see cref="ConditionalWeakTable{TKey,TValue}"/> cache entry dies with the snapshot.
/// Keyed on <see cref="FaderState.Id"/>.
/// </summary>
public static class FaderIndex
{
    /// <summary>
    /// Weak keys let a snapshot be collected together with its index; the table is safe for
    /// concurrent GetValue calls.
    /// </summary>
    private static readonly ConditionalWeakTable<ImmutableListWithValueSemantics<FaderState>, Dictionary<Guid, FaderState>> s_cache = new();

    /// <summary>Finds the fader with <paramref name="id"/> in <paramref name="faders"/>, or null.</summary>
    /// <remarks>
    /// First match wins on the duplicate-Id case.
    /// </remarks>
    public static FaderState? Find(ImmutableListWithValueSemantics<FaderState> faders, Guid id)
    {
        // Null or empty returns early without creating a cache entry for it.
        if (faders is null || faders.Count == 0)
        {
            return null;
        }

        var index = s_cache.GetValue(
            faders,
            static f =>
            {
                var d = new Dictionary<Guid, FaderState>(f.Count);
                foreach (var fader in f)
                {
                    // TryAdd keeps the first fader with a given id, so later duplicates are never
                    // found.
                    d.TryAdd(fader.Id, fader);
                }

                return d;
            });
        return index.GetValueOrDefault(id);
    }
}
