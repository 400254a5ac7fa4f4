/*
 * Switches audio on or off, and IsHeldIn counts the live state as held while its audio flag
 * differs from the saved state's.
 */
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record SetAudioEnabled(bool Enabled) : ISetupShowMutation, ILiveOverrideMutation
{
    public string Description => "Set audio enabled";

    public bool IsHeldIn(ShowState live, ShowState saved) => live.IsAudioEnabled != saved.IsAudioEnabled;

    public ShowState Apply(ShowState state) => state.WithAudioEnabled(Enabled);
}
