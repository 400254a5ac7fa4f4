/*
 * Holds the MIDI zone's selection state and its displayed control text.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public partial class MidiZoneState : ReactiveObject
{
    [Reactive] bool _isSelected;

    /// <summary>
    /// "---" is the same placeholder RefreshPresetDisplay writes when no mappings exist.
    /// </summary>
    [Reactive] private string _text = "---";
}
