using System.Reactive.Linq;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Rx;

/// <summary>
/// Describes changes between consecutive <see cref="FixtureStoreState"/> snapshots, so downstream
/// code can react to incremental fixture changes instead of re-diffing on every emission.
/// </summary>
/// <param name="Current">The newest state in the sequence.</param>
/// <param name="AddedFixtures">Fixtures present in <paramref name="Current"/> but not the prior state.</param>
/// <param name="RemovedFixtures">Fixtures present in the prior state but not <paramref name="Current"/>.</param>
/// <param name="UpdatedFixtures">Fixtures present in both states whose record content differs.</param>
/// <param name="AddedGroups">Groups present in <paramref name="Current"/> but not the prior state.</param>
/// <param name="RemovedGroups">Groups present in the prior state but not <paramref name="Current"/>.</param>
/// <param name="UpdatedGroups">Groups present in both states whose record content differs.</param>
/// <devdoc>
/// Slices are computed by reference first (unchanged collections short-circuit), then per entry
/// by reference and finally by <c>Equals</c>.
/// </devdoc>
public sealed record FixtureStoreDiff(
    FixtureStoreState Current,
    IReadOnlyList<FixtureRecord> AddedFixtures,
    IReadOnlyList<FixtureRecord> RemovedFixtures,
    IReadOnlyList<FixtureRecord> UpdatedFixtures,
    IReadOnlyList<FixtureGroupRecord> AddedGroups,
    IReadOnlyList<FixtureGroupRecord> RemovedGroups,
    IReadOnlyList<FixtureGroupRecord> UpdatedGroups);

/// <summary>Pairwise diff for <see cref="FixtureStoreState"/> streams.</summary>
public static class FixtureStoreStateDiffExtensions
{
    /// <summary>
    /// Pairs each emission with the prior one (the first emission diffs against an empty state),
    /// reference-checks per-slice first so unchanged slices are not walked, and
    /// builds slice lists by record equality.
    /// </summary>
    /// <devdoc>
    /// <see cref="Observable.Scan{TSource,TAccumulate}(IObservable{TSource},TAccumulate,Func{TAccumulate,TSource,TAccumulate})"/>
    /// seeded with a <c>(null, null)</c> pair carries the prior emission, <c>Where</c>
    /// drops the priming frame, and the final <c>Select</c> runs <see cref="Diff"/>.
    /// </devdoc>
    public static IObservable<FixtureStoreDiff> WithDiff(this IObservable<FixtureStoreState> source) =>
        source
            .Scan<FixtureStoreState, (FixtureStoreState? Prev, FixtureStoreState? Curr)>(
                (null, null),
                static (acc, next) => (acc.Curr, next))
            .Where(static p => p.Curr is not null)
            .Select(static p => Diff(p.Prev ?? new FixtureStoreState(), p.Curr!));

    /// <summary>
    /// Walks only slices whose collection reference changed, so a snapshot that reuses the prior
    /// Fixtures or Groups instance yields empty lists for that slice. An entry is updated only when
    /// both reference and Equals differ; key order of the dictionaries sets the order of each list.
    /// </summary>
    private static FixtureStoreDiff Diff(FixtureStoreState prev, FixtureStoreState curr)
    {
        List<FixtureRecord> addedFixtures = [];
        List<FixtureRecord> removedFixtures = [];
        List<FixtureRecord> updatedFixtures = [];

        // If Fixtures is the same instance in both states, all three fixture lists stay empty
        // without checking entries. This relies on a changed collection always being a new
        // instance.
        if (!ReferenceEquals(prev.Fixtures, curr.Fixtures))
        {
            foreach (KeyValuePair<Guid, FixtureRecord> kvp in curr.Fixtures)
            {
                // A key missing from the prior state counts as added and is not compared further.
                // On the first emission every fixture lands here, since prev is a fresh empty
                // state.
                if (!prev.Fixtures.TryGetValue(kvp.Key, out FixtureRecord? old))
                {
                    addedFixtures.Add(kvp.Value);
                    continue;
                }

                // Reference check first; falls back to Equals for content comparison.
                if (!ReferenceEquals(old, kvp.Value) && !old.Equals(kvp.Value))
                {
                    updatedFixtures.Add(kvp.Value);
                }
            }

            // Needs a second pass over the prior state, because keys only in prev never show up
            // when walking curr. Example: prev {A,B}, curr {B,C} gives added C from the first pass
            // and removed A from this one.
            foreach (KeyValuePair<Guid, FixtureRecord> kvp in prev.Fixtures)
            {
                if (!curr.Fixtures.ContainsKey(kvp.Key))
                {
                    removedFixtures.Add(kvp.Value);
                }
            }
        }

        List<FixtureGroupRecord> addedGroups = [];
        List<FixtureGroupRecord> removedGroups = [];
        List<FixtureGroupRecord> updatedGroups = [];

        if (!ReferenceEquals(prev.Groups, curr.Groups))
        {
            foreach (KeyValuePair<Guid, FixtureGroupRecord> kvp in curr.Groups)
            {
                if (!prev.Groups.TryGetValue(kvp.Key, out FixtureGroupRecord? old))
                {
                    addedGroups.Add(kvp.Value);
                    continue;
                }

                // Same rule as fixtures: the same instance counts as unchanged without calling
                // Equals.
                if (!ReferenceEquals(old, kvp.Value) && !old.Equals(kvp.Value))
                {
                    updatedGroups.Add(kvp.Value);
                }
            }

            foreach (KeyValuePair<Guid, FixtureGroupRecord> kvp in prev.Groups)
            {
                if (!curr.Groups.ContainsKey(kvp.Key))
                {
                    removedGroups.Add(kvp.Value);
                }
            }
        }

        // Empty lists are returned rather than null, so a slice with no changes is an empty list.
        return new FixtureStoreDiff(
            curr,
            addedFixtures,
            removedFixtures,
            updatedFixtures,
            addedGroups,
            removedGroups,
            updatedGroups);
    }
}
