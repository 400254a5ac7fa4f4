/*
 * Runs the same HoldsAnyOf check on the before and after states. It returns true when either side
 * matches, so a hold that is present on only one side still counts.
 */
using RALBENOR.Data.Models.State;
using System;
using System.Collections.Generic;

namespace RALBENOR.Mutations.Show;

internal static class ShowStateHolds
{
    public static bool EitherHoldsAnyOf(
        ShowState before,
        ShowState after,
        IReadOnlyCollection<Guid> firstIds,
        IReadOnlyCollection<Guid> secondIds,
        IReadOnlyCollection<int> indices) =>
        before.HoldsAnyOf(firstIds, secondIds, indices) || after.HoldsAnyOf(firstIds, secondIds, indices);
}
