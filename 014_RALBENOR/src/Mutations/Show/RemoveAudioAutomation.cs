/*
 * Performance mutation that zeroes the sound level of each targeted active fader, with one
 * AudioBinding attribute key per target id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Mutations.Show;

public sealed record RemoveAudioAutomation(IReadOnlyCollection<Guid> TargetIds) : IDivisiblePerformanceShowMutation
{
    public string Description => "Remove audio automation";

    public IEnumerable<AttributeKey> Touches => TargetIds.Select(id => new AttributeKey(id, Data.Enums.AttributeKind.AudioBinding));

    /// <summary>
    /// Hands the ids, their key mapping and keeps to DivisibleShowMutations.For, along with a way
    /// to copy this record holding only the kept ids.
    /// </summary>
    public IPerformanceShowMutation Only(Func<AttributeKey, bool> keeps) =>
        DivisibleShowMutations.For(
            this,
            TargetIds,
            id => new AttributeKey(id, Data.Enums.AttributeKind.AudioBinding),
            keeps,
            kept => this with { TargetIds = kept });

    public Data.Models.State.ShowState Apply(Data.Models.State.ShowState state)
    {
        var result = state;
        var knownFaders = state.ActiveFaders.Select(fader => fader.Id).ToHashSet();

        foreach (var targetId in TargetIds)
        {
            // Ids that are not among the input state's active faders are skipped, and a repeated
            // id just zeroes the level again.
            if (knownFaders.Contains(targetId))
            {
                result = result.WithFaderUpdate(
                    targetId,
                    fader => fader with { SoundLevel = 0 });
            }
        }

        return result;
    }
}
