/*
 * Folds each learn target into the show one at a time, and each bind step returns a new ShowState
 * that the next target starts from. The target's scope, and for program scope its kind, picks the
 * step. Program-kind targets set the MIDI trigger on a program in the active bank. Other
 * program-scoped targets and show-scoped targets hand a MIDI automation mapping to the program or
 * show automations. Fader targets write the MIDI event fields onto the fader.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Services
{
    /// <summary>
    /// Applies a learned MIDI mapping to a set of learn targets, routing each target
    /// by its scope: show automation, program automation, program selection or fader.
    /// </summary>
    internal static class MidiLearnApplier
    {
        public static ShowState Apply(ShowState show, LearnTarget[] targets, MidiMappingData midi)
        {
            ShowState result = show;
            foreach (LearnTarget target in targets)
            {
                // The arm for program scope with program kind must stay above the plain program
                // scope arm, or program selection targets would be bound as program automations. A
                // scope that matches no arm leaves the state as it was.
                result = target switch
                {
                    { Scope: AutomationScope.Program, Kind: AutomatableKind.Program } => BindProgramSelect(result, target, midi),
                    { Scope: AutomationScope.Program } => BindProgramAutomation(result, target, midi),
                    { Scope: AutomationScope.Show } => BindShowAutomation(result, target, midi),
                    { Scope: AutomationScope.Fader } => BindFader(result, target, midi),
                    _ => result,
                };
            }
            // An empty target array returns the input show unchanged.
            return result;
        }

        private static ShowState BindShowAutomation(ShowState show, LearnTarget target, MidiMappingData midi)
        {
            // The mapping copies the target's id, kind, name and path and marks the learned MIDI
            // data as its source. The program variant below builds the same mapping and differs
            // only in where it is stored.
            var mapping = new AutomationMapping
            {
                TargetId = target.Id,
                TargetKind = target.Kind,
                TargetName = target.Name,
                TargetPath = target.Path,
                SourceType = AutomationSourceType.Midi,
                Midi = midi,
            };
            return show.WithShowAutomation(mapping);
        }

        private static ShowState BindProgramAutomation(ShowState show, LearnTarget target, MidiMappingData midi)
        {
            var mapping = new AutomationMapping
            {
                TargetId = target.Id,
                TargetKind = target.Kind,
                TargetName = target.Name,
                TargetPath = target.Path,
                SourceType = AutomationSourceType.Midi,
                Midi = midi,
            };
            return show.WithProgramAutomation(mapping);
        }

        private static ShowState BindFader(ShowState show, LearnTarget target, MidiMappingData midi)
        {
            // A fader driven by another live source keeps that source.
            if (midi.EventType != MidiEventType.None
                && SingleAutomationSource.BlockingSource(show, target.Id, LiveAutomationKind.Midi).HasValue)
            {
                // The show is returned unchanged, so the fader keeps its current MIDI fields.
                return show;
            }

            // A learned event type of None skips the blocking check and reaches this update, so
            // clearing a fader's MIDI fields is never held back by another source.
            return show.WithFaderUpdate(target.Id, fader => fader with
            {
                MidiEventType = midi.EventType,
                MidiEventChannel = midi.Channel,
                MidiEventId = midi.Id,
            });
        }

        private static ShowState BindProgramSelect(ShowState show, LearnTarget target, MidiMappingData midi)
        {
            BankState? bank = show.ActiveBank;
            if (bank == null) return show;

            // Programs are matched by name and the first match wins. If no program matches, the
            // index stays -1 and the show is returned unchanged, just as it is when there is no
            // active bank.
            int programIndex = -1;
            for (int i = 0; i < bank.Programs.Count; i++)
            {
                if (bank.Programs[i].Name != target.Name) continue;
                programIndex = i;
                break;
            }
            if (programIndex < 0) return show;

            return show.WithUpdatedProgramInActiveBank(programIndex, program => program with
            {
                MidiEventType = midi.EventType,
                MidiEventChannel = midi.Channel,
                MidiEventId = midi.Id,
            });
        }
    }
}
