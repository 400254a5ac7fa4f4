using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations;

/// <summary>
/// A reversible application over the app's three state families: the tree hierarchy and device
/// references (<see cref="ShowState"/>), the device patch (<see cref="DevicePatchState"/>), and the
/// fixture store (<see cref="FixtureStoreState"/>).
/// </summary>
public interface IMutationBundle
{
    /// <summary>User-visible label for the operation this bundle represents.</summary>
    string Description { get; }

    /// <summary>The tree-hierarchy/device-reference mutations this bundle carries; empty when it carries none.</summary>
    IEnumerable<IShowMutation> ShowMutations { get; }

    /// <summary>The device-patch mutations this bundle carries; empty when it carries none.</summary>
    IEnumerable<IDevicePatchMutation> PatchMutations { get; }

    /// <summary>The fixture-store mutations this bundle carries; empty when it carries none.</summary>
    IEnumerable<IFixtureMutation> FixtureMutations { get; }

    /// <summary>The order in which the bundle's families are dispatched; show first by default.</summary>
    BundleDispatchOrder DispatchOrder => BundleDispatchOrder.ShowFirst;

    /// <summary>Cross-check against the prospective new states before the application applies; rejects cross-target references up front.</summary>
    void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState);

    /// <summary>Inverse bundle that restores each family this forward bundle carries.</summary>
    IMutationBundle Inverse(BundleStateContext stateBefore) =>
        new RestoreStatesBundle(
            ShowMutations.Any() ? stateBefore.ShowTreesBefore : null,
            PatchMutations.Any() ? stateBefore.DevicePatchStateBefore : null,
            FixtureMutations.Any() ? stateBefore.FixtureStoreStateBefore : null);
}
