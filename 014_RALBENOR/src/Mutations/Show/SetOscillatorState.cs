/*
 * Replaces one oscillator, found by id, with a whole new OscillatorState.
 */
using System;
using System.Collections.Generic;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record SetOscillatorState(
    Guid                OscillatorId,
    OscillatorState NewState)
    : IPerformanceShowMutation
{
    public string            Description => "Update oscillator";
    /// <summary>
    /// A single key pairing the oscillator id with the Oscillator kind.
    /// </summary>
    public IEnumerable<AttributeKey> Touches     => [new(OscillatorId, AttributeKind.Oscillator)];

    /// <summary>
    /// The lambda ignores the old oscillator entirely.
    /// </summary>
    public ShowState Apply(ShowState state) =>
        state.WithUpdatedOscillatorById(OscillatorId, _ => NewState);
}
