/*
 * Turns a batch of fixture records into one bundle whose show-side, patch-side and fixture-side
 * mutations are applied together. ShowMutations either clones show data when clone maps are given,
 * or creates one fader per channel of each fixture plus virtual dimmers set to 255; placements
 * follow either way if supplied. FixtureMutations adds the fixtures and optional groups, and
 * PatchMutations stays empty. Inverse recomputes the same channel-id and address pairs so the
 * unpatch bundle can find the faders this created.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Mutations.Fixture;

/// <summary>
/// Atomically patch a batch of fixtures (possibly including a new group)
/// through the unified pipeline.  Combines the show-side mutations
/// (faders, virtual dimmers) with the fixture-side mutation
/// (<see cref="AddFixturesMutation"/>) so the entire operation lands as
/// one undo entry.
/// </summary>
public sealed record PatchFixturesBundle(IReadOnlyList<FixtureRecord> Fixtures,
                                         IReadOnlyList<FixtureGroupRecord>? Groups = null,
                                         IReadOnlyList<FixtureCloneMap>? CloneMaps = null,
                                         IReadOnlyList<FixturePlacement>? VisualiserPlaces = null)
    : IMutationBundle
{
    public string Description => $"Patch {Fixtures.Count} fixture(s)";

    public IEnumerable<IShowMutation> ShowMutations
    {
        get
        {
            // With clone maps present, the clone step replaces fresh faders and dimmers entirely;
            // visualiser placements are still yielded below.
            if (CloneMaps is { Count: > 0 })
            {
                yield return new CloneFixtureShowData(CloneMaps, Fixtures);
            }
            else
            {
                List<FaderState> faders = [];
                foreach (FixtureRecord fx in Fixtures)
                {
                    foreach (ChannelRecord ch in fx.Channels)
                    {
                        // The address is the fixture's absolute start plus the channel offset,
                        // e.g. start 100 and offset 3 gives 103; Inverse repeats this arithmetic,
                        // so both must stay in step.
                        faders.Add(new FaderState
                        {
                            Id = ch.Id,
                            DmxAddress = fx.AbsoluteStartAddress + ch.Offset,
                            Value = HomePosition.ForChannel(ch),
                            OwnerFixtureId = fx.Id,
                        });
                    }
                }
                // Skipped when no fixture has channels, so no empty AddFaders is emitted.
                if (faders.Count > 0)
                    yield return new AddFaders(faders);

                // Keyed by fixture id, so a repeated fixture id keeps a single entry.
                Dictionary<Guid, byte> dimmers = [];
                foreach (FixtureRecord fx in Fixtures)
                {
                    if (fx.HasVirtualDimmer)
                        dimmers[fx.Id] = 255;
                }
                if (dimmers.Count > 0)
                    yield return new InitVirtualDimmers(dimmers);
            }

            // Visualiser placements for the new fixtures live on the
            // bundle, not on FixtureRecord.
            PlaceNewVisualiserFixtures? place = BuildPlaceNewVisualiserFixtures();
            if (place != null)
                yield return place;
        }
    }

    private PlaceNewVisualiserFixtures? BuildPlaceNewVisualiserFixtures()
    {
        IReadOnlyList<FixturePlacement>? placements = VisualiserPlaces;
        // Null and empty lists both mean no placement mutation.
        if (placements is null || placements.Count == 0)
            return null;

        return new PlaceNewVisualiserFixtures(placements.ToImmutableArray());
    }

    public IEnumerable<IDevicePatchMutation> PatchMutations => [];

    public IEnumerable<IFixtureMutation> FixtureMutations
    {
        get
        {
            // Groups may be null and is passed through unchanged.
            yield return new AddFixturesMutation(Fixtures, Groups);
        }
    }

    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState) { }

    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        // Capture the (channel-id, DMX-address) mapping of the faders
        // created for the patched fixtures.
        List<Guid> faderChannelIds = [];
        // Parallel to faderChannelIds: index i of each list describes the same channel.
        List<int> faderDmxAddresses = [];
        foreach (FixtureRecord fx in Fixtures)
        {
            foreach (ChannelRecord ch in fx.Channels)
            {
                faderChannelIds.Add(ch.Id);
                faderDmxAddresses.Add(fx.AbsoluteStartAddress + ch.Offset);
            }
        }

        // Built only from this bundle's own fixtures; stateBefore is not read.
        return new UnpatchFixturesBundle(Fixtures, faderChannelIds, faderDmxAddresses, null);
    }
}
