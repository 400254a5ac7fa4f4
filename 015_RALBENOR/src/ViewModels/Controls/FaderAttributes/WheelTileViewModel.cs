using ReactiveUI;
using ReactiveUI.SourceGenerators;
using System.Windows.Input;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// View model for a single wheel tile in the picker grid
public sealed partial class WheelTileViewModel : ReactiveObject, IWheelTileItem
{
    private readonly Action<WheelTileViewModel> _selectAction;

    /// <summary>
    /// Stores the callback rather than acting itself, so the owning picker decides what selecting a
    /// tile does and can move the highlight between tiles.
    /// </summary>
    public WheelTileViewModel(
        string name,
        int index,
        byte dmxValue,
        Action<WheelTileViewModel> selectAction,
        byte[]? imageData = null,
        int? facetCount = null,
        bool isOpen = false,
        int? wheelSlotIndex = null)
    {
        Name = name;
        Index = index;
        DmxValue = dmxValue;
        ImageData = imageData;
        FacetCount = facetCount;
        IsOpen = isOpen;
        WheelSlotIndex = wheelSlotIndex;
        _selectAction = selectAction;

        // Passes the tile itself so one shared callback can tell which of many tiles was chosen.
        SelectCommand = ReactiveCommand.Create(() => _selectAction(this));
    }

    /// Display name of the wheel
    public string Name { get; }

    /// Index in the wheels list
    public int Index { get; }

    /// DMX value for this wheel
    public byte DmxValue { get; }

    /// Image data for the wheel
    public byte[]? ImageData { get; }

    /// Number of facets in the wheel (for facet/rock functions), null for non-multi-slot wheels
    public int? FacetCount { get; }

    /// True when this wheel tile is the current selection. Drives the "selected" highlight ring.
    [Reactive] private bool _isSelected;

    /// True when the slot is open (unused) - no image should be displayed
    public bool IsOpen { get; }

    /// Index within the wheel's slots, distinguishing tiles at the same overall position.
    public int? WheelSlotIndex { get; }

    /// True when a wheel image is available
    public bool HasImage => ImageData is { Length: > 0 };

    /// Command to select this wheel
    public ICommand SelectCommand { get; }
}
