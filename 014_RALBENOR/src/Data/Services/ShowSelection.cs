/*
 * Immutable pairing of a list of fixture ids with a set of fader ids.
 */
namespace RALBENOR.Data.Services;

using System;
using System.Collections.Generic;

public sealed record ShowSelection(
    IReadOnlyList<Guid> FixtureIds,
    IReadOnlySet<Guid> FaderIds)
{
    /// <summary>
    /// True only when both collections have no entries.
    /// </summary>
    public bool IsEmpty => FixtureIds.Count == 0 && FaderIds.Count == 0;
}
