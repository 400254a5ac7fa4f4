/*
 * Each preset button carries a name, a byte midpoint, minimum and maximum, and a selected flag. A
 * group holds a read-only list of these buttons and is refreshed for each fixture selection
 * through ChangeFaders with an explicit move mode.
 */
using RALBENOR.Data.Faders;
using RALBENOR.ViewModels.Show;
using System.Windows.Input;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public interface IPresetButtonViewModel
{
    string Name { get; }
    byte MidpointValue { get; }
    byte MinValue { get; }
    byte MaxValue { get; }
    bool IsSelected { get; }
    ICommand SelectCommand { get; }
}

public interface IPresetButtonGroupViewModel : IDisposable
{
    string Name { get; }
    IReadOnlyList<IPresetButtonViewModel> Presets { get; }
    bool IsAvailable { get; }
    void ChangeFaders(IEnumerable<FixturePresenter> fixtures, FaderMoveMode moveMode);
}
