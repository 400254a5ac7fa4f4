/*
 * Selects or deselects faders by id, with a flag for adding to the current selection.
 */
namespace RALBENOR.ViewModels.Show;

public interface IFaderSelection
{
    void SelectFaders(IReadOnlyList<Guid> faderIds, bool additive);
    void DeselectFaders(IReadOnlyList<Guid> faderIds);
}
