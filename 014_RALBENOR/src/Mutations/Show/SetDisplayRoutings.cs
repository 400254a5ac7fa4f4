/*
 * Sets the show's display routings, and returns the given state unchanged when the routings
 * already compare equal.
 */
using RALBENOR.Data;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Sets the display routings.</summary>
public sealed record SetDisplayRoutings(
    ImmutableListWithValueSemantics<DisplayRouting> Routings)
    : INavigationMutation
{
    /// <inheritdoc />
    public string Description => "Set display routings";

    /// <inheritdoc />
    public ShowState Apply(ShowState state)
    {
        // When the lists are equal, no new state record is created.
        if (state.DisplayRoutings.Equals(Routings))
        {
            return state;
        }

        return state with { DisplayRoutings = Routings };
    }
}
