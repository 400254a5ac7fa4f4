/*
 * Groups the show trees, device patch state and fixture store state as they were before a change.
 */
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using System.Collections.Immutable;

namespace RALBENOR.Mutations;

public sealed record BundleStateContext(
    ShowStateTrees ShowTreesBefore,
    DevicePatchState DevicePatchStateBefore,
    FixtureStoreState FixtureStoreStateBefore
);
