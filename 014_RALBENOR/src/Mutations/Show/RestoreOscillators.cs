/*
 * Restores one program's oscillators from saved index and state pairs, and can be narrowed through
 * Only so just the kept oscillators and their saved states remain.
 */
using System.Linq;
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record RestoreOscillators(
    Guid ProgramId,
    IReadOnlyList<Guid> Ids,
    IReadOnlyList<(int Index, OscillatorState State)> Previous) : IDivisiblePerformanceShowMutation
{
    public string Description => "Restore oscillators";

    /// <summary>
    /// Each id is reported as an oscillator attribute so callers can choose which ones to keep.
    /// </summary>
    public IEnumerable<AttributeKey> Touches => Ids.Select(id => new AttributeKey(id, AttributeKind.Oscillator));

    public IPerformanceShowMutation Only(Func<AttributeKey, bool> keeps) =>
        DivisibleShowMutations.For(this, Ids, id => new AttributeKey(id, AttributeKind.Oscillator), keeps, Keep);

    /// <summary>
    /// Saved slots are kept by the id inside their saved state, not by their index.
    /// </summary>
    private IPerformanceShowMutation Keep(IReadOnlyList<Guid> ids) => this with
    {
        Ids = ids,
        Previous = [.. Previous.Where(slot => ids.Contains(slot.State.Id))]
    };

    public ShowState Apply(ShowState state) => state.WithRestoredOscillators(ProgramId, Ids, Previous);
}
