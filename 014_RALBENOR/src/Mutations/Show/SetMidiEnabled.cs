/*
 * Sets the MIDI flag on a show state through WithMidiEnabled.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record SetMidiEnabled(bool Enabled)
    : ISetupShowMutation, ILiveOverrideMutation
{
    public string Description => "Set MIDI enabled";

    /// <summary>
    /// True whenever the live and saved MIDI flags differ, regardless of this record's Enabled
    /// value.
    /// </summary>
    public bool IsHeldIn(ShowState live, ShowState saved) =>
        live.IsMidiEnabled != saved.IsMidiEnabled;

    public ShowState Apply(ShowState state) => state.WithMidiEnabled(Enabled);
}
