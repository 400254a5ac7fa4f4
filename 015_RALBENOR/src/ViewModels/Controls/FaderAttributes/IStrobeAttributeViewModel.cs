/*
 * Strobe contract combining a settable shutter-open flag with a strobe percent and a separate
 * display percent. HasShutterToggle and HasStrobeControl are separate read-only flags for the
 * shutter and strobe parts. Modes are listed in AvailableModes; SelectedMode has no setter, so
 * SelectModeCommand is the exposed way to pick one. ChangeFaders takes fixtures and move mode
 * explicitly.
 */
using RALBENOR.Data.Faders;
using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;
using System.Collections.ObjectModel;
using System.Windows.Input;
using RALBENOR.Models;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public interface IStrobeAttributeViewModel : IDisposable
{
    bool IsShutterOpen { get; set; }
    double StrobePercent { get; set; }
    double StrobePercentDisplay { get; set; }
    bool IsAvailable { get; }
    bool HasShutterToggle { get; }
    bool HasStrobeControl { get; }
    ReadOnlyObservableCollection<StrobeModeOption> AvailableModes { get; }
    StrobeModeOption SelectedMode { get; }
    string ShutterButtonText { get; }
    ICommand SelectModeCommand { get; }
    MidiZoneState MidiLow { get; }
    MidiZoneState MidiMedium { get; }
    MidiZoneState MidiHi { get; }

    void ChangeFaders(IEnumerable<FixturePresenter> fixtures, FaderMoveMode moveMode);
}
