using System.ComponentModel.DataAnnotations;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;

using JetBrains.Annotations;

namespace RALBENOR.Mutations.Show;

/// <summary>Binds faders to VST ids as a recorded, undoable control step. Inverts to the prior VST Ids.</summary>
[PublicAPI]
public sealed record BindVstFadersBundle([Required] IReadOnlyList<(Guid FaderId, ushort VstId)> Mappings) : IMutationBundle
{
    /// <inheritdoc cref="IMutationBundle.Description"/>
    public string Description => $"Map {Mappings.Count} fader(s) to VST";

    /// <inheritdoc cref="IMutationBundle.ShowMutations"/>
    public IEnumerable<IShowMutation> ShowMutations => [new BindVstFaders(Mappings)];

    /// <inheritdoc cref="IMutationBundle.PatchMutations"/>
    public IEnumerable<IDevicePatchMutation> PatchMutations => [];

    /// <inheritdoc cref="IMutationBundle.FixtureMutations"/>
    public IEnumerable<IFixtureMutation> FixtureMutations => [];

    /// <inheritdoc cref="IMutationBundle.Validate"/>
    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState)
    {
    }

    /// <inheritdoc cref="IMutationBundle.Inverse(BundleStateContext)"/>
    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        // This is the working tree before this step ran, which is the state the inverse must
        // restore.
        var before = stateBefore.ShowTreesBefore.Working;
        // ToDictionary throws if ActiveFaders holds two faders with one Id. Faders missing from
        // this map are dropped from the inverse, so undo leaves their new binding in place.
        var priorFaders = before.ActiveFaders.ToDictionary(f => f.Id);

        // Inverse recreates each fader's prior *effective* VST binding.
        return new BindVstFadersBundle(Mappings.Where(m => priorFaders.ContainsKey(m.FaderId))
                                               .Select(m => (m.FaderId, EffectiveFaderBinding.EffectiveVstId(priorFaders[m.FaderId], before.LiveAutomation)))
                                               .ToList());
    }
}
