using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations;

/// <summary>
/// A mutation of the show tree (<see cref="ShowState"/>): banks, programs, faders, palettes,
/// masters and the rest of the show. The dispatcher routes it to the configuration store.
/// </summary>
public interface IShowMutation : IMutation<ShowState>
{
}
