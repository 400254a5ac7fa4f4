using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Restores the show data of the given fixtures, channels and DMX addresses from the
/// captured <see cref="Before"/> trees, using the live <see cref="Fixtures"/> index merged with
/// <see cref="RestoredFixtures"/> as the fixture records to restore.</summary>
public sealed record RestoreFixturesCascade(
    ShowStateTrees Before,
    IReadOnlyList<Guid> FixtureIds,
    IReadOnlyCollection<Guid> ChannelIds,
    IReadOnlyCollection<int> DmxAddresses
) : ISetupShowMutation, ILockedInLiveMutation, ITreeScopedShowMutation, IFixtureStampedShowMutation
{
    /// <summary>
    /// The count is of listed fixture ids, duplicates included; channels and addresses are not
    /// counted.
    /// </summary>
    public string Description => $"Restore show data for {FixtureIds.Count} fixture(s)";

    /// <summary>Fixture records captured for the restore; merged with <see cref="Fixtures"/>
    /// when applying. Empty by default.</summary>
    public IReadOnlyList<FixtureRecord> RestoredFixtures { get; init; } = Array.Empty<FixtureRecord>();

    /// <summary>The live fixture index, stamped in before the restore is applied.</summary>
    public IReadOnlyDictionary<Guid, FixtureRecord>? Fixtures { get; init; }

    /// <inheritdoc />
    public IShowMutation WithFixtures(IReadOnlyDictionary<Guid, FixtureRecord>? fixtures) =>
        this with
        {
            Fixtures = fixtures,
        };

    /// <summary>
    /// A plain apply always targets the working tree; other trees go through ApplyTo.
    /// </summary>
    public ShowState Apply(ShowState state)
    {
        return ApplyTo(state, ShowTree.Working);
    }

    /// <summary>
    /// The captured data is taken from the same tree being written, so each tree is restored from
    /// its own snapshot.
    /// </summary>
    public ShowState ApplyTo(ShowState state, ShowTree tree)
    {
        // The fixture records passed in combine the live index with the captured records, so
        // fixtures absent from the live index can still be restored.
        return state.WithRestoredFixtureData(
            Before.For(tree),
            FixtureIds,
            ChannelIds,
            DmxAddresses,
            FixtureSnapshots.WithRecords(Fixtures, RestoredFixtures)
        );
    }
}
