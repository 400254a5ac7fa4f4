/*
 * Keeps one collection of wheel mode items that the view reads twice: as AvailableModes for the
 * mode buttons and as Segments for the colour ring.
 */
using RALBENOR.Models;
using RALBENOR.ViewModels;
using System.Collections.ObjectModel;
using WheelTypeMapping = RALBENOR.Rendering.WheelTypeMappingHelpers;
using System.ComponentModel;
using Avalonia.Media;
using ReactiveUI;
namespace RALBENOR.Avalonia.ViewModels.Editor.Attributes
{
    public class AttributesWheelViewModel : ViewModelBase {
	public ObservableCollection<RALBENOR.Avalonia.Models.Editor.Attributes.AttributesWheelClockwiseItem> AvailableModes { get; } = new();

	public System.Windows.Input.ICommand SelectCwCommand { get; }
	public System.Windows.Input.ICommand SelectCcwCommand { get; }
		public System.Collections.IEnumerable Segments => AvailableModes;

		/// <summary>
		/// With zero or one mode there is nothing to pick, so the view hides its mode button row.
		/// </summary>
		public bool HasModeButtons => AvailableModes.Count > 1;
	}
}
