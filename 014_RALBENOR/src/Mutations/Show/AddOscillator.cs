using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Adds an oscillator card - a program's oscillator reference, its library level.
/// </summary>
/// <param name="State">The oscillator's library state.</param>
public sealed record AddOscillator(OscillatorState State) : IPerformanceShowMutation
{
    /// <inheritdoc/>
    public string Description => "Add oscillator";

    /// <inheritdoc/>
    public IEnumerable<AttributeKey> Touches =>
        [new AttributeKey(this.State.Id, AttributeKind.Oscillator)];

    /// <inheritdoc/>
    public ShowState Apply(ShowState state)
    {
        // Touches keys on the oscillator's own id, the same one this library entry is added under,
        // so tracking can attribute the change to it.
        return state.WithAddedOscillator(this.State);
    }
}
