using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Adds faders to a mixed-channel fixture the setup assembled from a pick.</summary>
/// <param name="Faders">The faders carrying their ownership.</param>
public sealed record AddFaders(IReadOnlyList<FaderState> Faders) : ISetupNetEffect, ISetupShowMutation
{
    /// <inheritdoc/>
    public string Description => "Add faders";

    /// <inheritdoc/>
    public ShowState Apply(ShowState state)
    {
        return state.WithAddedFaders(this.Faders);
    }

    /// <inheritdoc/>
    public bool StillChanges(ShowState saved, ShowState now)
    {
        // An empty fader list adds nothing, so it never counts as a surviving change, and it skips
        // building three empty sets.
        if (this.Faders.Count == 0)
        {
            return false;
        }

        // Guid.Empty marks a fader with no owning fixture; such owners are dropped so an unowned
        // fader doesn't match every other unowned one.
        return ShowStateHolds.EitherHoldsAnyOf(
            saved,
            now,
            this.Faders.Select(fader => fader.OwnerFixtureId).Where(owner => owner != Guid.Empty)
                .ToHashSet(),
            this.Faders.Select(fader => fader.Id).ToHashSet(),
            this.Faders.Select(fader => fader.DmxAddress).ToHashSet());
    }
}
