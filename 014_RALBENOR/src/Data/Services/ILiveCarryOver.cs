using System;
using System.Collections.Generic;
using RALBENOR.Mutations;

namespace RALBENOR.Data.Services;

/// <summary>
/// The carry-over computation shared by several callers. Pure function over the raw undo
/// stack — no instance state.
/// </summary>
public interface ILiveCarryOver
{
    /// <summary>
    /// Derives the carry-over mutations from the live show's undo stack for the given channels
    /// and dimmer fixtures.
    /// </summary>
    IReadOnlyList<IShowMutation> CarriedWith(
        IReadOnlySet<Guid> channelIds,
        IReadOnlySet<Guid> dimmerFixtureIds);
}
