/*
 * Bundles the reversal of an unpatch and requests show-first dispatch. The show side gets one
 * restore cascade built from the captured show trees, the fixture ids, the channel ids, the DMX
 * addresses and the full fixture records. The fixture store then re-adds the fixtures and their
 * groups. There are no patch mutations, and validation performs no checks.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Mutations.Show;

namespace RALBENOR.Mutations.Fixture;

/// <summary>
/// Re-add previously unpatched fixtures to the store and restore their
/// show-side state through a restore cascade.
/// </summary>
public sealed record RestoreUnpatchedFixturesBundle(
    ShowStateTrees ShowTreesBefore,
    IReadOnlyList<FixtureRecord> Fixtures,
    IReadOnlyList<FixtureGroupRecord> Groups,
    IReadOnlyCollection<Guid> ChannelIds,
    IReadOnlyCollection<int> DmxAddresses) : IMutationBundle
{
    public string Description => $"Restore {Fixtures.Count} fixture(s)";

    public BundleDispatchOrder DispatchOrder => BundleDispatchOrder.ShowFirst;

    public IEnumerable<IShowMutation> ShowMutations
    {
        get
        {
            // Only one cascade is yielded. Fixture ids are projected from the records in list
            // order, and RestoredFixtures passes the records themselves along with those ids.
            yield return new RestoreFixturesCascade(
                ShowTreesBefore,
                Fixtures.Select(f => f.Id).ToList(),
                ChannelIds,
                DmxAddresses)
            {
                RestoredFixtures = Fixtures
            };
        }
    }

    public IEnumerable<IDevicePatchMutation> PatchMutations => [];

    public IEnumerable<IFixtureMutation> FixtureMutations
    {
        get
        {
            // Fixtures and groups are re-added together in one mutation rather than in separate
            // steps.
            yield return new AddFixturesMutation(Fixtures, Groups);
        }
    }

    public void Validate(
        ShowState newShowState,
        DevicePatchState newPatchState,
        FixtureStoreState newFixtureState)
    {
    }
}
