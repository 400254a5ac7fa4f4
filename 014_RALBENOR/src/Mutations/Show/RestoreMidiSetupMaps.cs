/*
 * Restores MIDI setup by clearing MIDI-sourced show and program automation for each listed id,
 * adding back the stored show and program maps, then copying saved trigger event type, channel and
 * id onto same-named programs in the active bank.
 */
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record RestoreMidiSetupMaps(
    IReadOnlyList<Guid> Ids,
    IReadOnlyList<AutomationMapping> ShowMaps,
    IReadOnlyList<AutomationMapping> ProgramMaps,
    IReadOnlyList<(string Program, MidiMappingData Trigger)> Triggers) : ISetupShowMutation
{
    public string Description => "Restore MIDI maps";

    public ShowState Apply(ShowState state)
    {
        var next = state;
        // Both MIDI lists are cleared for every id before re-adding, so the stored maps replace
        // those ids' MIDI mappings rather than joining them.
        foreach (var id in Ids)
        {
            next = next.WithoutShowAutomation(id, AutomationSourceType.Midi)
                       .WithoutProgramAutomation(id, AutomationSourceType.Midi);
        }
        foreach (var mapping in ShowMaps) { next = next.WithShowAutomation(mapping); }
        foreach (var mapping in ProgramMaps) { next = next.WithProgramAutomation(mapping); }

        var bank = next.ActiveBank;
        // Without an active bank the automation changes above are kept, but no triggers are
        // restored.
        if (bank is null) { return next; }
        foreach (var (name, data) in Triggers)
        {
            // Matching is by program name; FindIndex takes the first program with that name, and a
            // name that is not found is skipped.
            var index = bank.Programs.ToList().FindIndex(program => program.Name == name);
            if (index < 0) { continue; }
            var current = bank.Programs[index];
            // A program whose trigger already matches is left as it is.
            if (current.MidiEventType == data.EventType && current.MidiEventChannel == data.Channel && current.MidiEventId == data.Id) { continue; }
            next = next.WithUpdatedProgramInActiveBank(index, program =>
            {
                var updated = program with
                {
                    MidiEventType = data.EventType,
                    MidiEventChannel = data.Channel,
                    MidiEventId = data.Id
                };
                return updated;
            });
        }
        return next;
    }
}
