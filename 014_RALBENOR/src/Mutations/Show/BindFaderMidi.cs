using RALBENOR.Data.Enums;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Associate one <see cref="MidiMappingData"/> with every fader on the
/// master track. One compound is created at MIDI learn end, then
/// cardinalised by <see cref="Only"/> into N per-target variants whose
/// <see cref="Touches"/> each carry a distinct participant.
/// </summary>
public sealed record BindFaderMidi(
    IReadOnlyList<LearnTarget> FaderTargets,
    MidiMappingData MidiData)
    : IDivisiblePerformanceShowMutation
{
    public string Description => $"Bind MIDI to {FaderTargets.Count} fader(s)";

    /// <summary>
    /// One key per fader, so two faders with the same Id give duplicate keys.
    /// </summary>
    public IEnumerable<AttributeKey> Touches =>
        FaderTargets.Select(t => new AttributeKey(t.Id, AttributeKind.MidiBinding));

    /// <inheritdoc />
    public IPerformanceShowMutation Only(Func<AttributeKey, bool> keeps) =>
        DivisibleShowMutations.For(this, FaderTargets,
            t => new AttributeKey(t.Id, AttributeKind.MidiBinding),
            keeps,
            kept => this with { FaderTargets = kept });

    /// <summary>
    /// Applies the same MidiData to every fader in FaderTargets at once; an empty list binds
    /// nothing.
    /// </summary>
    public ShowState Apply(ShowState state) =>
        MidiLearnApplier.Apply(state, FaderTargets.ToArray(), MidiData);
}
