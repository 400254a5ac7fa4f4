using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Data.Models.State;

namespace RALBENOR.ViewModels;

/// <summary>
/// Equality key for a <see cref="ShowState"/>'s banks. Lets rebuildable
/// view models short-circuit their per-mutation rebuild when the bank set
/// hasn't really changed.
/// </summary>
/// <remarks>
/// <para>
/// A mutation on a bank replaces the canonical state's BankState instance with
/// a new one, so reference-based caches see every change as a new bank and
/// rebuild everything, even banks whose layout-relevant fields didn't change.
/// </para>
/// <para>
/// Comparing BankState instances by Equals walks the whole structure. Instead,
/// project the banks once into a tiny tuple of the fields that drive layout,
/// then compare the small tuples. Banks a mutation didn't touch keep the same
/// (Id, Name, Order), so the short circuit fires.
/// </para>
/// </remarks>
public static class BankProjectionKey
{
    /// <summary>
    /// Project the layout-relevant fields of every bank into an immutable
    /// array. The tuple order is: Id, Name, Order.
    /// </summary>
    public static ImmutableArray<(Guid Id, string Name, int Order)> From(ShowState state)
    {
        System.ArgumentNullException.ThrowIfNull(state);
        // Materialised once, in the order of state.Banks. Reordering the banks or renumbering an
        // Order therefore yields a different key.
        return [.. state.Banks.Select(b => (b.Id, b.Name, b.Order))];
    }

    /// <summary>
    /// Order-sensitive value-equality comparer for the projection arrays.
    /// Compares element-wise and short-circuits on length mismatch.
    /// </summary>
    public sealed class Comparer : IEqualityComparer<ImmutableArray<(Guid Id, string Name, int Order)>>
    {
        public static readonly Comparer Instance = new();

        public bool Equals(
            ImmutableArray<(Guid Id, string Name, int Order)> x,
            ImmutableArray<(Guid Id, string Name, int Order)> y)
        {
            // A bank added or removed changes the length and is caught here without walking the
            // elements.
            if (x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++)
                if (!x[i].Equals(y[i])) return false;
            return true;
        }

        public int GetHashCode(ImmutableArray<(Guid Id, string Name, int Order)> obj)
        {
            var hash = new System.HashCode();
            // The elements are hashed in the same order that Equals compares them, so equal arrays
            // always hash equally. Swapping two banks normally changes the hash.
            foreach (var entry in obj) hash.Add(entry);
            return hash.ToHashCode();
        }
    }
}
