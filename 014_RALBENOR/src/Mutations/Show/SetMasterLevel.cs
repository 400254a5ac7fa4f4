/*
 * A mutation written at once that sets the show's master level by passing Value to the state's
 * WithMasterLevel.
 */
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>Sets the show's master level.</summary>
public sealed record SetMasterLevel(double Value) : IWrittenAtOnceShowMutation
{
	public string Description => "Set master level";

	public ShowState Apply(ShowState state) => state.WithMasterLevel(Value);
}
