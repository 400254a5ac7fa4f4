/*
 * Selection modes: a single pick, adding to the current selection, or selecting all from the
 * previous one.
 */
namespace RALBENOR.Data.ViewModels.Show;

public enum SelectionMode
{
    Single,
    AddToSelected,
    SelectAllFromThePrevious,
}
