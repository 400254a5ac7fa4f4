using System;
using System.Collections.Generic;

/// <summary>
/// Selection transition: which ids were selected or deselected, which changed, whether the order
/// changed, and which faders were selected or deselected.
/// </summary>
internal sealed record SelectionDelta(
    IReadOnlyList<Guid> Selected,
    IReadOnlyList<Guid> Deselected,
    IReadOnlyList<Guid> Changed,
    bool OrderChanged,
    IReadOnlyList<Guid> FadersSelected,
    IReadOnlyList<Guid> FadersDeselected)
{
    /// <summary>
    /// Only Changed, OrderChanged and the fader lists count here; Selected or Deselected entries
    /// alone never make this true.
    /// </summary>
    public bool HasChanges =>
        Changed.Count > 0 || OrderChanged || FadersSelected.Count > 0 || FadersDeselected.Count > 0;
}
