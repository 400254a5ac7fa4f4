/*
 * Toggles the show state's program-transition flag as a navigation mutation.
 */
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Start (<c>true</c>) or end (<c>false</c>) a program-selection transition.</summary>
public sealed record SetIsProgramTransitioning(bool Value) : INavigationMutation
{
	public string Description => Value ? "Begin program transition" : "End program transition";

	/// <summary>
	/// A matching flag returns the original state instance, so repeated begin or end calls build no
	/// new state.
	/// </summary>
	public ShowState Apply(ShowState state) =>
		state.IsProgramTransitioning == Value ? state : state with { IsProgramTransitioning = Value };
}
