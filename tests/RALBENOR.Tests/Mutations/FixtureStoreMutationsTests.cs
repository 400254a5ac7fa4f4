/*
 * Checks the fixture-store mutations by folding them over FixtureStoreState values. Apply threads
 * a state through its mutations in order, and each mutation's Apply returns the next state, so
 * every intermediate state stays available for later asserts. Undo is shown by applying a mutation
 * to an earlier state rather than to the latest one. The Fixture and Group helpers give every
 * record a fresh id, so entities never collide across tests. The tests cover patch, rename, move
 * and unpatch, group order and membership, StillChanges against a saved state, and the rules on
 * overlap, auto-deleting groups and unknown ids.
 */
using System.Collections.Immutable;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Fixture;
using Xunit;

namespace RALBENOR.Tests.Mutations;

// Fixture-store edits (patch, rename, move, unpatch, groups) as the dispatcher applies them:
// each mutation turns one FixtureStoreState into the next, and going back to an earlier state is
// how an edit is undone.
public class FixtureStoreMutationsTests
{
    /// <summary>
    /// Builds a manual fixture with no channel records; start and count set the span the overlap
    /// rule checks, e.g. Fixture("Par", 1) covers channels 1 to 4 of universe 1 and Fixture("Wash",
    /// 10) covers 10 to 13.
    /// </summary>
    private static FixtureRecord Fixture(string name, ushort start, ushort count = 4, ushort universe = 1) => new()
    {
        Id = Guid.NewGuid(),
        Name = name,
        Universe = universe,
        StartChannel = start,
        ChannelCount = count,
        Channels = ImmutableArray<ChannelRecord>.Empty,
        Source = FixtureSource.Manual,
    };

    private static FixtureGroupRecord Group(string name, bool autoDelete = false, params Guid[] fixtureIds) => new()
    {
        Id = Guid.NewGuid(),
        Name = name,
        FixtureIds = [.. fixtureIds],
        AutoDeleteWhenEmpty = autoDelete,
    };

    /// <summary>
    /// Aggregate applies the mutations left to right, so each one sees the results of those before
    /// it; with no mutations the given state comes back as it was.
    /// </summary>
    private static FixtureStoreState Apply(FixtureStoreState state, params IFixtureMutation[] mutations) =>
        mutations.Aggregate(state, (s, m) => m.Apply(s));

    [Fact]
    public void Fixtures_PatchRenameMoveUnpatch_AndUndoByEarlierState()
    {
        var empty = new FixtureStoreState();
        var par = Fixture("Par", 1);
        var wash = Fixture("Wash", 10);

        var patched = Apply(empty, new AddFixturesMutation([par, wash], []));
        Assert.Equal(2, patched.Fixtures.Count);

        var renamed = Apply(patched, new RenameFixtureMutation(par.Id, "Front par"));
        Assert.Equal("Front par", renamed.Fixtures[par.Id].Name);

        // The record is read from the current state, so the rename already applied is kept; moving
        // to 20 puts Wash on 20 to 23, clear of Par's 1 to 4.
        var moved = Apply(renamed, new UpdateFixtureMutation(renamed.Fixtures[wash.Id] with { StartChannel = 20 }));
        Assert.Equal(20, moved.Fixtures[wash.Id].StartChannel);

        var unpatched = Apply(moved, new RemoveFixturesMutation([par.Id]));
        Assert.False(unpatched.Fixtures.ContainsKey(par.Id));

        // Undo of the rename is the rename back to the earlier name; redo applies it again.
        var undone = Apply(renamed, new RenameFixtureMutation(par.Id, patched.Fixtures[par.Id].Name));
        // The undo takes the name from the patched state ("Par") and is applied to the renamed
        // state, so any earlier state can serve as the base for undo and redo.
        Assert.Equal("Par", undone.Fixtures[par.Id].Name);
        Assert.Equal("Front par", Apply(undone, new RenameFixtureMutation(par.Id, "Front par")).Fixtures[par.Id].Name);
    }

    [Fact]
    public void Groups_MakeMoveFillAndRemove()
    {
        var par = Fixture("Par", 1);
        var a = Group("A");
        var b = Group("B");
        var c = Group("C");
        var state = Apply(new FixtureStoreState(), new AddFixturesMutation([par], []),
            new AddGroupMutation(a), new AddGroupMutation(b), new AddGroupMutation(c));
        Assert.Equal(["A", "B", "C"], state.OrderedGroups.Select(g => g.Name));

        // Moving C to index 0 keeps A and B in their relative order, so A, B, C becomes C, A, B;
        // the membership update then adds Par to A.
        state = Apply(state, new MoveGroupMutation(c.Id, 0), new UpdateGroupFixturesMutation(a.Id, [par.Id], Remove: false));
        Assert.Equal(["C", "A", "B"], state.OrderedGroups.Select(g => g.Name));
        Assert.Equal([par.Id], state.Groups[a.Id].FixtureIds.ToArray());

        state = Apply(state, new RemoveGroupMutation(b.Id));
        Assert.Equal(["C", "A"], state.OrderedGroups.Select(g => g.Name));
    }

    [Fact]
    public void Groups_AnOrderOfFixturesAllInTheGroupReordersIt()
    {
        var par = Fixture("Par", 1);
        var wash = Fixture("Wash", 10);
        var front = Group("Front", false, par.Id, wash.Id);
        // Order names every fixture already in the group, so it sets the group's order: Par, Wash
        // becomes Wash, Par, and adding Wash, already a member, leaves no second entry.
        var state = Apply(new FixtureStoreState(), new AddFixturesMutation([par, wash], [front]),
            new UpdateGroupFixturesMutation(front.Id, [wash.Id], Remove: false, Order: [wash.Id, par.Id]));

        Assert.Equal([wash.Id, par.Id], state.Groups[front.Id].FixtureIds.ToArray());
    }

    [Fact]
    public void ChangedSinceSaved_FollowsTheNetEffectOfEachEdit()
    {
        var saved = new FixtureStoreState();
        var par = Fixture("Par", 1);
        var group = Group("Front");
        var add = new AddFixturesMutation([par], [group]);

        var now = add.Apply(saved);
        // Right after the add, the fixture and the group both differ from the empty saved state,
        // so the mutation still counts as a change.
        Assert.True(add.StillChanges(saved, now));

        // Unpatching the fixture and dropping the group again leaves nothing changed since the save.
        var back = Apply(now, new RemoveFixturesMutation([par.Id]), new RemoveGroupMutation(group.Id));
        Assert.False(add.StillChanges(saved, back));
        // Another mutation gives the same answer, because both states now hold neither the fixture
        // nor the group.
        Assert.False(new RemoveFixturesMutation([par.Id]).StillChanges(saved, back));
    }

    [Fact]
    public void Rules_OverlapIsRefused_EmptyAutoGroupsGo_UnknownIdsChangeNothing()
    {
        var par = Fixture("Par", 1);
        var wash = Fixture("Wash", 10);
        var auto = Group("Auto", autoDelete: true, par.Id);
        var kept = Group("Kept", autoDelete: false, par.Id);
        var state = Apply(new FixtureStoreState(), new AddFixturesMutation([par, wash], [auto, kept]));

        // Clash covers 3 to 6 in universe 1 and overlaps Par's 1 to 4, so the add throws; moving
        // Wash to start 2 overlaps Par the same way.
        Assert.Throws<InvalidOperationException>(() => new AddFixturesMutation([Fixture("Clash", 3)], []).Apply(state));
        Assert.Throws<InvalidOperationException>(() =>
            new UpdateFixtureMutation(state.Fixtures[wash.Id] with { StartChannel = 2 }).Apply(state));
        // The same addresses in another universe are free.
        Assert.Equal(2, new UpdateFixtureMutation(state.Fixtures[wash.Id] with { Universe = 2, StartChannel = 1 })
            .Apply(state).Fixtures[wash.Id].Universe);

        // Both groups held only Par: the auto-delete group goes with it, while the other group
        // stays in the store.
        var removed = new RemoveFixturesMutation([par.Id]).Apply(state);
        Assert.False(removed.Groups.ContainsKey(auto.Id));
        Assert.True(removed.Groups.ContainsKey(kept.Id));

        // Assert.Same requires the very same instance back, not an equal copy, when the id matches
        // no fixture.
        Assert.Same(state, new RemoveFixturesMutation([Guid.NewGuid()]).Apply(state));
        Assert.Same(state, new RenameFixtureMutation(Guid.NewGuid(), "x").Apply(state));
    }
}
