/*
 * Writes each fixture's virtual dimmer level from the map into the show state, one fixture at a
 * time.
 */
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

public sealed record InitVirtualDimmers(IReadOnlyDictionary<Guid, byte> Values) : ISetupNetEffect
{
    public string Description => "Initialise virtual dimmers";

    public ShowState Apply(ShowState state)
    {
        var next = state;
        foreach (var (fixtureId, value) in Values)
        {
            next = next.WithVirtualDimmerValue(fixtureId, value);
        }

        return next;
    }

    /// <summary>
    /// An empty map never still changes; otherwise both states are checked for these fixture ids
    /// only.
    /// </summary>
    public bool StillChanges(ShowState saved, ShowState now)
        => Values.Count > 0 && ShowStateHolds.EitherHoldsAnyOf(saved, now, Values.Keys.ToHashSet(), Array.Empty<Guid>(), Array.Empty<int>());
}
