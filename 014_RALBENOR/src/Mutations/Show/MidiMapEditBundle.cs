/*
 * Packs MIDI binding and unbinding into one bundle of show mutations. Bind and Remove split their
 * targets into a fader member and a non-fader member, and they record the distinct target ids
 * involved. Inverse reads the working show from before the edit and builds a bundle that puts back
 * each target's earlier MIDI state. Faders are grouped by their prior MIDI fields and are rebound
 * or cleared. All non-fader ids go to one restore mutation, which carries the earlier show
 * automations, the active-program automations and the active-bank program triggers. The bundle
 * carries no patch or fixture mutations.
 */
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Data.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Bulk MIDI map edit as one undoable show operation.
/// </summary>
public sealed record MidiMapEditBundle(
    string Description,
    IReadOnlyList<Guid> TargetIds,
    IReadOnlyList<IShowMutation> Members) : IMutationBundle
{
    /// <summary>Build a MIDI learn map across fader and non-fader targets.</summary>
    public static MidiMapEditBundle Bind(
        IReadOnlyList<LearnTarget> faderTargets,
        IReadOnlyList<LearnTarget> otherTargets,
        MidiMappingData midiData)
    {
        // The non-fader member is added before the fader member. A side with no targets adds no
        // member, so two empty inputs give a bundle with no members.
        var members = new List<IShowMutation>();
        if (otherTargets.Count > 0)
            members.Add(new BindMidiControl(otherTargets, midiData));
        if (faderTargets.Count > 0)
            members.Add(new BindFaderMidi(faderTargets, midiData));

        // Fader ids come first, and an id present in both lists is kept once. Inverse relies on
        // this id list to decide what to restore.
        return new MidiMapEditBundle(
            "Map MIDI",
            faderTargets.Concat(otherTargets).Select(t => t.Id).Distinct().ToList(),
            members);
    }

    /// <summary>Remove MIDI bindings by target id across fader and non-fader scopes.</summary>
    public static MidiMapEditBundle Remove(
        IReadOnlyCollection<Guid> faderIds,
        IReadOnlyCollection<Guid> otherIds)
    {
        var members = new List<IShowMutation>();
        if (otherIds.Count > 0)
            members.Add(new RemoveMidiAutomation(otherIds));
        if (faderIds.Count > 0)
            members.Add(new RemoveFaderMidi(faderIds));

        return new MidiMapEditBundle(
            "Remove MIDI maps",
            faderIds.Concat(otherIds).Distinct().ToList(),
            members);
    }

    IEnumerable<IShowMutation> IMutationBundle.ShowMutations => Members;

    public IEnumerable<IDevicePatchMutation> PatchMutations =>
        Array.Empty<IDevicePatchMutation>();

    public IEnumerable<IFixtureMutation> FixtureMutations =>
        Array.Empty<IFixtureMutation>();

    /// <summary>
    /// Validation is empty, so any resulting state is accepted.
    /// </summary>
    public void Validate(
        ShowState newShowState,
        DevicePatchState newPatchState,
        FixtureStoreState newFixtureState)
    {
    }

    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        var show = stateBefore.ShowTreesBefore.Working;
        // This assumes active fader ids are unique, because ToDictionary throws on a duplicate
        // key.
        var faderSnap = show.ActiveFaders.ToDictionary(f => f.Id);
        // Only ids that belong to a currently active fader are restored as faders. They are
        // grouped by a key built from each fader's prior type, channel and id.
        var faderRestores = TargetIds
            .Where(faderSnap.ContainsKey)
            .ToList()
            .GroupBy(id => new MidiMappingData(
                faderSnap[id].MidiEventType,
                faderSnap[id].MidiEventChannel,
                faderSnap[id].MidiEventId))
            .ToList();

        var members = new List<IShowMutation>();
        foreach (var group in faderRestores)
        {
            var ids = group.ToList();
            // A prior event type of None means the fader had no binding, so the restore clears it.
            // Otherwise the fader is rebound with its earlier MIDI data through targets that carry
            // only the id, the fader scope and the fader kind, with empty name and path.
            if (group.Key.EventType == Data.MidiEventType.None)
                members.Add(new RemoveFaderMidi(ids));
            else
                members.Add(new BindFaderMidi(
                    ids.Select(id => new LearnTarget(
                        id,
                        string.Empty,
                        string.Empty,
                        AutomationScope.Fader,
                        AutomatableKind.Fader)).ToList(),
                    group.Key));
        }

        // Every id that does not match an active fader is treated as a non-fader target.
        var otherTargetIds = TargetIds.Where(id => !faderSnap.ContainsKey(id)).ToList();
        if (otherTargetIds.Count > 0)
        {
            var program = show.ActiveProgram;
            var bank = show.ActiveBank;
            // A program's target id is found by passing "Program_" + program name + "_" + bank
            // name to DeriveTargetId. For example, program Intro in bank A gives
            // "Program_Intro_A". With no active bank, no program triggers are captured.
            var inBank = bank == null
                ? new List<(string ProgramName, MidiMappingData Midi)>()
                : bank.Programs
                    .Where(p => otherTargetIds.Contains(RemoveMidiAutomation.DeriveTargetId("Program_" + p.Name + "_" + bank.Name)))
                    .Select(p => (p.Name, new MidiMappingData(
                        p.MidiEventType, p.MidiEventChannel, p.MidiEventId)))
                    .ToList();

            // Only MIDI-sourced automations for these ids are captured. With no active program,
            // the program automation list is empty.
            members.Add(new RestoreMidiSetupMaps(
                otherTargetIds,
                show.ShowAutomations
                    .Where(m => m.SourceType == AutomationSourceType.Midi
                        && otherTargetIds.Contains(m.TargetId))
                    .ToList(),
                program == null
                    ? new List<AutomationMapping>()
                    : program.ProgramAutomations
                        .Where(m => m.SourceType == AutomationSourceType.Midi
                            && otherTargetIds.Contains(m.TargetId))
                        .ToList(),
                inBank));
        }

        // The inverse keeps the same description and target ids, so inverting it again follows the
        // same steps.
        return new MidiMapEditBundle(Description, TargetIds, members);
    }
}
