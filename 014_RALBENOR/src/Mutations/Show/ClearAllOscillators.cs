/*
 * Resets the oscillation manager to a new empty state and reports an Oscillator key for each given
 * id as touched.
 */
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record ClearAllOscillators(ImmutableListWithValueSemantics<Guid> OscillatorIds) : IPerformanceShowMutation
{
    public string Description => "Clear all oscillators";

    /// <summary>
    /// Only the ids passed in are reported, while Apply clears every oscillator.
    /// </summary>
    public IEnumerable<AttributeKey> Touches => OscillatorIds.Select(id => new AttributeKey(id, AttributeKind.Oscillator));

    public ShowState Apply(ShowState state) => state.WithUpdatedOscillationManager(new OscillationManagerState());
}
