/*
 * Performance mutation that clears each listed active fader's MIDI binding, setting the type to
 * None, the channel to 0 and the id to 0, with one MidiBinding key per id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Mutations.Show;

public sealed record RemoveFaderMidi(IReadOnlyCollection<Guid> FaderIds) : IDivisiblePerformanceShowMutation
{
    public string Description => "Remove MIDI from fader(s)";

    public IEnumerable<AttributeKey> Touches => FaderIds.Select(id => new AttributeKey(id, Data.Enums.AttributeKind.MidiBinding));

    /// <summary>
    /// DivisibleShowMutations.For gets the ids, their MidiBinding key mapping, keeps, and a way to
    /// copy this record holding only the kept ids.
    /// </summary>
    public IPerformanceShowMutation Only(Func<AttributeKey, bool> keeps) =>
        DivisibleShowMutations.For(
            this,
            FaderIds,
            id => new AttributeKey(id, Data.Enums.AttributeKind.MidiBinding),
            keeps,
            kept => this with { FaderIds = kept });

    public Data.Models.State.ShowState Apply(Data.Models.State.ShowState state)
    {
        var result = state;
        // Membership is taken from the input state, so unknown ids are skipped instead of reaching
        // WithFaderUpdate.
        var knownFaders = state.ActiveFaders.Select(fader => fader.Id).ToHashSet();

        foreach (var faderId in FaderIds)
        {
            if (knownFaders.Contains(faderId))
            {
                result = result.WithFaderUpdate(
                    faderId,
                    fader => fader with { MidiEventType = Data.MidiEventType.None, MidiEventChannel = 0, MidiEventId = 0 });
            }
        }

        return result;
    }
}
