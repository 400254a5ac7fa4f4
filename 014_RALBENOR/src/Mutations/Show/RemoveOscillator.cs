/*
 * Deletes one oscillator by id as a performance mutation, and declares through Touches the single
 * oscillator attribute key it affects.
 */
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record RemoveOscillator(Guid OscillatorId) : IPerformanceShowMutation
{
    public string Description => "Remove oscillator";

    public IEnumerable<AttributeKey> Touches =>
        [new AttributeKey(OscillatorId, Data.Enums.AttributeKind.Oscillator)];

    public ShowState Apply(ShowState state) => state.WithRemovedOscillatorById(OscillatorId);
}
