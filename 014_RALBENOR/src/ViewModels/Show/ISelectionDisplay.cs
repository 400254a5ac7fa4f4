/*
 * Lets a type be told, with one boolean, whether to show itself as selected.
 */
namespace RALBENOR.ViewModels.Show;

public interface ISelectionDisplay
{
	void ShowSelected(bool selected);
}
