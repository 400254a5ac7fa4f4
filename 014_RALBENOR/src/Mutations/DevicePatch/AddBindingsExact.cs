using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations.DevicePatch;

/// <summary>
/// Adds binding state entries directly to the patch without replacement semantics.
///
/// <para>
/// Unlike <see cref="AddBindings"/>, this never replaces matching outputs — it simply appends
/// the provided entries to the current bindings list.
/// </para>
/// </summary>
public sealed record AddBindingsExact(
    IReadOnlyList<UniverseBindingState> Bindings) : IDevicePatchMutation
{
    public string Description => $"Restore {Bindings.Count} binding(s)";

    public DevicePatchState Apply(DevicePatchState state)
    {
        // An empty restore returns the same state instance, so no new bindings list is built.
        if (Bindings.Count == 0) return state;

        var existing = state.Bindings;
        var newBindingsSpan = Bindings;
        var combined = new List<UniverseBindingState>(existing.Count + newBindingsSpan.Count);
        // SetCount sizes the list up front so the span below can be written by index; the slot
        // count must equal existing plus restored entries, or the writes overrun or leave default
        // entries.
        CollectionsMarshal.SetCount(combined, existing.Count + newBindingsSpan.Count);
        Span<UniverseBindingState> combinedSpan = CollectionsMarshal.AsSpan(combined);

        var idx = 0;
        foreach (var b in existing)
            combinedSpan[idx++] = b;

        // Restored entries go after the existing ones in the order given, and duplicates are not
        // filtered.
        foreach (var b in newBindingsSpan)
            combinedSpan[idx++] = b;

        return state with { Bindings = new(combined) };
    }
}
