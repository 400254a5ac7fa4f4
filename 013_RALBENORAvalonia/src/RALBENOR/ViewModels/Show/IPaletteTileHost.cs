using System.Threading.Tasks;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// The gestures a tile raises instead of executing. Each takes the affected tile
/// as its parameter, so a tile's context menu endpoints can live inside the tile's
/// own ItemTemplate: DataContext is fixed to the tile, while the host is bound to
/// the ItemsControl's ItemsSource and therefore stays addressable by name.
/// </summary>
public interface IPaletteTileHost
{
	/// <summary>
	/// Tile actions run through the host, so the tile needs no reference to the fader state.
	/// </summary>
	Task ApplyAsync(PaletteTileViewModel tile);
	Task UpdateAsync(PaletteTileViewModel tile);
	void Unlink(PaletteTileViewModel tile);
	void Rename(PaletteTileViewModel tile, string name);
	/// <summary>
	/// Async because removal may change stored state before it completes.
	/// </summary>
	Task DeleteAsync(PaletteTileViewModel tile);

	/// <summary>
	/// Toggles a tile's picked state on its original slot. Picking decides which
	/// tiles stay when switching banks or shows.
	/// </summary>
	void TogglePick(PaletteTileViewModel tile);

	/// <summary>
	/// Shift-gesture: picks every tile from the last pick to this one.
	/// No last pick means no anchor slot, so there is nothing to bridge from.
	/// </summary>
	void PickRange(PaletteTileViewModel tile);
}
