/*
 * Presents a single preset as a button with an inclusive byte range. Its command passes the button
 * to the callback given by its group. The group later calls UpdateSelection with the current fader
 * value to set IsSelected.
 */
using System;
using System.Windows.Input;

using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public sealed partial class PresetButtonViewModel : ReactiveObject, IPresetButtonViewModel
{
    private readonly Action<PresetButtonViewModel> _onSelect;
    private readonly string _name;
    private readonly byte _minValue;
    private readonly byte _middleValue;
    private readonly byte _maxValue;

    [Reactive] private bool _isSelected;
    private readonly ICommand _selectCommand;

    public PresetButtonViewModel(string name, byte minValue, byte maxValue, Action<PresetButtonViewModel> onSelect)
    {
        _name = name;
        _minValue = minValue;
        _maxValue = maxValue;
        // The sum is computed as an int before halving, so it cannot overflow a byte. Integer
        // division rounds down, e.g. 10 and 19 give 14, and 250 and 255 give 252.
        _middleValue = (byte)((minValue + maxValue) / 2);
        _onSelect = onSelect;
        _selectCommand = ReactiveCommand.Create(ExecuteSelect);
    }

    public string Name => _name;
    public byte MidpointValue => _middleValue;
    public byte MinValue => _minValue;
    public byte MaxValue => _maxValue;
    public ICommand SelectCommand => _selectCommand;

    private void ExecuteSelect()
    {
        _onSelect(this);
    }

    public void UpdateSelection(byte currentValue)
    {
        // Both bounds are inclusive: with range 10–19, both 10 and 19 select the button.
        // Overlapping presets can be selected at the same time.
        IsSelected = currentValue >= MinValue && currentValue <= MaxValue;
    }
}
