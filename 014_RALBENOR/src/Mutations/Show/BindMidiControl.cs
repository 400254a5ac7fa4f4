using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Associate a <see cref="MidiMappingData"/> with one or more targets.
/// </summary>
public sealed record BindMidiControl(
    IReadOnlyList<LearnTarget> Targets,
    MidiMappingData MidiData)
    : ISetupShowMutation
{
    public string Description => $"Bind MIDI control ({Targets.Count} target(s))";

    /// <summary>
    /// Takes a snapshot of Targets as an array, then binds one MidiData to all of them in a single
    /// step.
    /// </summary>
    public ShowState Apply(ShowState state) =>
        MidiLearnApplier.Apply(state, Targets.ToArray(), MidiData);
}
