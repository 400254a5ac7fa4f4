/*
 * Sets the oscillator-enabled flag on a show state through WithOscillatorEnabled.
 */
using RALBENOR.Data.Enums;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record SetOscillatorEnabled(bool Enabled)
    : ISetupShowMutation, ILiveOverrideMutation
{
    public string Description => "Set oscillator enabled";

    /// <summary>
    /// Held whenever the live and saved oscillator flags differ; this record's Enabled value is not
    /// consulted.
    /// </summary>
    public bool IsHeldIn(ShowState live, ShowState saved) =>
        live.IsOscillatorEnabled != saved.IsOscillatorEnabled;

    public ShowState Apply(ShowState state) => state.WithOscillatorEnabled(Enabled);
}
