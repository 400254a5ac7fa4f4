/*
 * Iris contract with a settable iris percent and a separate settable display percent, mode options
 * picked through SelectModeCommand, and three MIDI zone states. SelectedMode has no setter on this
 * interface, and ChangeFaders takes fixtures and move mode explicitly.
 */
using RALBENOR.Data.Faders;
using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;
using System.Collections.ObjectModel;
using System.Windows.Input;
using RALBENOR.Models;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public interface IIrisAttributeViewModel : IDisposable
{
    double IrisPercent { get; set; }
    double FaderPercentDisplay { get; set; }
    bool IsAvailable { get; }
    bool HasEffectModes { get; }
    ReadOnlyObservableCollection<IrisModeOption> AvailableModes { get; }
    IrisModeOption SelectedMode { get; }
    string FaderLabel { get; }
    ICommand SelectModeCommand { get; }
    MidiZoneState MidiLow { get; }
    MidiZoneState MidiMedium { get; }
    MidiZoneState MidiHi { get; }

    void ChangeFaders(IEnumerable<FixturePresenter> fixtures, FaderMoveMode moveMode);
}
