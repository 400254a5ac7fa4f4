/*
 * Top-level contract for the fader attribute panel. It exposes one manager per attribute family
 * (colour, pan/tilt, gobo, strobe, iris), read-only collections of range faders grouped as range,
 * gobo, beam and misc, and a collection of preset button groups. Callers push a fixture selection
 * through ChangeFaders, which takes only the fixtures; the move mode is held separately in
 * MoveMode and chosen from Modes. The sub-managers' own ChangeFaders methods instead take the move
 * mode as an explicit argument.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RALBENOR.Data.Faders;
using RALBENOR.Data.Models;
using RALBENOR.Models;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public interface IFaderAttributeViewModel : IDisposable
{
    ICommand ChangeFadersCommand { get; }
    ReadOnlyObservableCollection<LocalizedValue<FaderMoveMode>> Modes { get; }
    LocalizedValue<FaderMoveMode> MoveMode { get; set; }
    int SelectedAttributeTabIndex { get; set; }

    IFaderColorAttributeViewModel RgbManager { get; }
    IFaderPanTiltAttributeViewModel PanTiltAttributeManager { get; }
    IFaderGoboAttributeViewModel GoboManager { get; }
    IStrobeAttributeViewModel StrobeManager { get; }
    IIrisAttributeViewModel IrisManager { get; }
    ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> RangeAttributes { get; }
    ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> GoboAttributes { get; }
    ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> BeamAttributes { get; }
    ReadOnlyObservableCollection<IFaderRangeAttributeViewModel> MiscAttributes { get; }
    ReadOnlyObservableCollection<IPresetButtonGroupViewModel> MiscPresetAttributes { get; }

    void ChangeFaders(IEnumerable<FixturePresenter> fixtures);
    void SetMidiMappingActive(bool isActive);
}
