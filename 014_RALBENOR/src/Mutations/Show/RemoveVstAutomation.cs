/*
 * Clears VST automation for each target id while passing the state through every step. Ids of
 * active faders get their VstId set to zero, and every other id has its VST-sourced program
 * automation removed.
 */
using System.Linq;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record RemoveVstAutomation(IReadOnlyCollection<Guid> TargetIds) : ISetupShowMutation
{
    public string Description => "Remove VST automation";

    public ShowState Apply(ShowState state)
    {
        var state0 = state;
        // Fader ids are read once from the incoming state, before any update.
        var faderIds = state.ActiveFaders.Select(f => f.Id).ToHashSet();

        foreach (var targetId in TargetIds)
        {
            if (faderIds.Contains(targetId))
            {
                state0 = state0.WithFaderUpdate(targetId, f => f with
                {
                    VstId = 0
                });
            }
            else
            {
                state0 = state0.WithoutProgramAutomation(targetId, AutomationSourceType.Vst);
            }
        }

        return state0;
    }
}
