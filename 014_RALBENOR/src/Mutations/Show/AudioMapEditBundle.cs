/*
 * Groups audio binding changes for several faders into one undoable bundle that touches only show
 * state. Set uses the given bindings as its members and records their fader ids. Remove wraps a
 * single RemoveAudioAutomation and has no coalesce key. Inverse rebuilds bindings from the faders
 * that were active before the bundle ran.
 */
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Set — or remove — audio binding on a collection of faders as one undoable step.
/// </summary>
public sealed record AudioMapEditBundle(
    string Description,
    IReadOnlyList<Guid> FaderIds,
    IReadOnlyList<IShowMutation> Members,
    object? CoalesceKey = null) : ICoalescingBundle
{
    /// <summary>
    /// Set the (Level, Attack, Release, Band) binding on a group of faders.
    /// </summary>
    public static AudioMapEditBundle Set(string description, IReadOnlyList<SetFaderAudioBinding> bindings,
        object? coalesceKey = null) =>
        new(description,
            bindings.Select(b => b.FaderId).ToList(),
            bindings,
            coalesceKey);

    /// <summary>
    /// Zero out the audio binding on the given faders.
    /// </summary>
    public static AudioMapEditBundle Remove(IReadOnlyCollection<Guid> faderIds) =>
        new("Remove audio maps",
            faderIds.ToList(),
            new IShowMutation[] { new RemoveAudioAutomation(faderIds) },
            CoalesceKey: null);

    IEnumerable<IShowMutation> IMutationBundle.ShowMutations => Members;
    public IEnumerable<IDevicePatchMutation> PatchMutations => [];
    public IEnumerable<IFixtureMutation> FixtureMutations => [];

    public void Validate(ShowState newShowState, DevicePatchState newPatchState, FixtureStoreState newFixtureState)
    {
    }

    /// <summary>
    /// Inverse restores each listed fader's four audio values as they stood before. For example, a
    /// fader that had level 0.5 and band 2 gets a SetFaderAudioBinding back to 0.5 and 2.
    /// </summary>
    public IMutationBundle Inverse(BundleStateContext stateBefore)
    {
        var beforeByFader = stateBefore.ShowTreesBefore.Working.ActiveFaders
            .ToDictionary(f => f.Id);

        // Faders that were not active before contribute no inverse member.
        var inverseMembers = FaderIds
            .Where(beforeByFader.ContainsKey)
            .Select<Guid, IShowMutation>(id =>
                new SetFaderAudioBinding(id,
                    beforeByFader[id].SoundLevel,
                    beforeByFader[id].SoundAttack,
                    beforeByFader[id].SoundRelease,
                    beforeByFader[id].SoundBandIndex))
            .ToList();

        // The inverse carries a null key, so CoalescesWith rejects it whichever side of the
        // comparison it is on.
        return new AudioMapEditBundle(Description, FaderIds, inverseMembers, CoalesceKey: null);
    }

    /// <summary>
    /// Two Set bundles that share one non-null key coalesce. A Remove bundle or an inverse never
    /// does, because its key is null.
    /// </summary>
    public bool CoalescesWith(IMutationBundle previous)
        => CoalesceKey is not null
            && previous is AudioMapEditBundle prev
            && Equals(CoalesceKey, prev.CoalesceKey);
}
