using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Delete fixtures together with their channels and DMX addresses from the
/// show state.
/// </summary>
/// <param name="FixtureIds">Ids of the fixtures being deleted.</param>
/// <param name="ChannelIds">Ids of the deleted fixtures' channels.</param>
/// <param name="DmxAddresses">DMX addresses of the channels that were removed.</param>
public sealed record DeleteFixturesCascade(
    IReadOnlyList<Guid> FixtureIds,
    IReadOnlyCollection<Guid> ChannelIds,
    IReadOnlyCollection<int> DmxAddresses) : ISetupNetEffect, IFixtureStampedShowMutation
{
    public string Description => "Delete fixtures cascade";

    /// <summary>
    /// Records of the fixtures being deleted.
    /// </summary>
    public IReadOnlyList<FixtureRecord> DeletedFixtures { get; init; } = Array.Empty<FixtureRecord>();

    /// <summary>
    /// Fixture records stamped onto the mutation before it is applied.
    /// </summary>
    public IReadOnlyDictionary<Guid, FixtureRecord>? Fixtures { get; init; } = null;

    /// <summary>
    /// Returns a copy with the stamped records; the original mutation is left unchanged.
    /// </summary>
    public IShowMutation WithFixtures(IReadOnlyDictionary<Guid, FixtureRecord> fixtures) =>
        this with
        {
            Fixtures = fixtures
        };

    /// <summary>
    /// Stamped fixture records are merged with the deleted fixtures' records, so the cascade still
    /// applies when nothing was stamped and Fixtures is null.
    /// </summary>
    public ShowState Apply(ShowState state) =>
        state.WithDeletedFixtures(FixtureIds, ChannelIds, DmxAddresses,
            FixtureSnapshots.WithRecords(Fixtures, DeletedFixtures));

    /// <summary>
    /// Compares saved and current state over the same fixture ids, channel ids and DMX addresses
    /// that Apply removes.
    /// </summary>
    public bool StillChanges(ShowState saved, ShowState now) =>
        ShowStateHolds.EitherHoldsAnyOf(saved, now, FixtureIds, ChannelIds, DmxAddresses);
}
