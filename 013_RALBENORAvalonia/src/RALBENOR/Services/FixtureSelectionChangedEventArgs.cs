/*
 * Describes one selection change as lists of fixture IDs selected and deselected, plus affected
 * group IDs. It also carries optional fader deltas, which default to empty, and an order-changed
 * flag.
 */
using System;
using System.Collections.Generic;

namespace RALBENOR.Services
{
    public sealed record FixtureSelectionChangedEventArgs(
        IReadOnlyList<Guid> Selected,
        IReadOnlyList<Guid> Deselected,
        IReadOnlyList<Guid> AffectedGroupIds)
    {
        /// <summary>Fader selection deltas. Empty by default.</summary>
        public IReadOnlyList<Guid> FadersSelected { get; init; } = Array.Empty<Guid>();

        public IReadOnlyList<Guid> FadersDeselected { get; init; } = Array.Empty<Guid>();

        public bool OrderChanged { get; init; }
    }
}
