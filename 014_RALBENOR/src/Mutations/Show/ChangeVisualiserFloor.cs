using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Visualiser;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Changes one stage floor — the floor analogue of <see cref="ChangeVisualiserDeck"/>, without any carried
/// fixture placements.
/// </summary>
public sealed record ChangeVisualiserFloor(
    StageFloor Floor) : ISetupNetEffect
{
	public string Description => "Move, turn or resize a stage floor";

	/// <summary>
	/// True when the floor differs between <paramref name="saved" /> and <paramref name="now" />.
	/// </summary>
	public bool StillChanges(ShowState saved, ShowState now) => VisualiserBlockChanges.PieceMoved(saved, now, Floor.Id);

	/// <summary>Leaves the state unchanged when the floor is no longer in the layout.</summary>
	public ShowState Apply(ShowState state)
	{
		// A negative index means the floor has been removed; returning the state unchanged keeps a
		// stale edit from re-creating it.
		if (state.VisualiserLayout.IndexOfFloor(Floor.Id) < 0)
		{
			return state;
		}

		// Floors carry no fixtures here, so only the floor itself is replaced.
		return state.WithVisualiserLayout(state.VisualiserLayout.WithFloor(Floor));
	}
}
