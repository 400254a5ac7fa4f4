/*
 * Holds fixtures and fixture groups as a state object, with a current state and a committed
 * baseline. Each new state is published on StateChanged, and DeferStateChanged can hold those
 * emissions back. Reads go through lookups by id, group, colour, LED mapping and DMX address.
 * Mutations go through batch and update methods that each return a FixtureStoreChange.
 */
using System.Collections.Generic;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using System;
using System.Reactive;
using System.Reactive.Subjects;

namespace RALBENOR.Data.Services;

public interface IFixtureStore
{
    FixtureStoreState Current { get; }

    /// <summary>
    /// Last persisted state — the baseline that <see cref="Current"/> is diffed against.
    /// </summary>
    FixtureStoreState Committed { get; }

    /// <summary>
    /// True when <see cref="Current"/> differs from <see cref="Committed"/>.
    /// </summary>
    bool IsDirty { get; }

    IObservable<FixtureStoreState> StateChanged { get; }

    /// <summary>Holds every <see cref="StateChanged"/> emission until the returned handle is disposed.</summary>
    IDisposable DeferStateChanged();

    FixtureRecord GetFixture(Guid id);
    IReadOnlyCollection<FixtureRecord> GetAllFixtures();
    IReadOnlyCollection<FixtureRecord> GetColorFixtures();
    IReadOnlyCollection<FixtureRecord> GetFixturesInGroup(Guid groupId);
    IReadOnlyList<FixtureRecord> GetLedMappedFixtures();
    /// <summary>
    /// The only fixture lookup with a nullable result, so callers must handle null for an address
    /// that has no fixture.
    /// </summary>
    FixtureRecord? GetFixtureAtAddress(ushort universe, ushort channel);

    FixtureGroupRecord GetGroup(Guid groupId);
    IReadOnlyCollection<FixtureGroupRecord> GetAllGroups();

    int FixtureCount { get; }
    int GroupCount { get; }

    /// <summary>
    /// Groups are optional and the reason defaults to UserPatch. Restore and show-load callers must
    /// pass their reason explicitly, or the batch travels as a user patch.
    /// </summary>
    FixtureStoreChange AddBatch(IReadOnlyList<FixtureRecord> fixtures,
        IReadOnlyList<FixtureGroupRecord>? groups = null,
        FixtureAddReason reason = FixtureAddReason.UserPatch);
    FixtureStoreChange RemoveBatch(IReadOnlyList<Guid> fixtureIds);
    /// <summary>
    /// removeFixtures defaults to false; pass true to also remove the group's fixtures.
    /// </summary>
    FixtureStoreChange RemoveGroup(Guid groupId, bool removeFixtures = false);
    /// <summary>
    /// Name and color both default to null, so a caller can pass only one of them.
    /// </summary>
    FixtureStoreChange UpdateGroup(Guid groupId, string? name = null, string? color = null);
    FixtureStoreChange UpdateFixture(FixtureRecord updated);
    FixtureStoreChange UpdateFixtureBatch(IReadOnlyList<FixtureRecord> updates);
    FixtureStoreChange Clear();
}
