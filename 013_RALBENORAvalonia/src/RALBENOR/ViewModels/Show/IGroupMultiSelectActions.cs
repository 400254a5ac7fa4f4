using Avalonia.Media;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// Behaviour shared by every Select All control view. The membership service
/// owns the multi-select state; these operations touch fader values, so they
/// stay with the host that owns the fader values.
/// </summary>
public interface IGroupMultiSelectActions
{
	/// <summary>
	/// The originating group is passed so the colour can apply to it even when it is not selected.
	/// </summary>
	void ApplyColorToSelectedGroups(IBrush color, IFixturesLogicalGroupViewModel originatingGroup);
}
