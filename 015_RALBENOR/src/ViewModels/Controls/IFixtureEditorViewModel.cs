/*
 * Fixture editor contract holding a settable fixture, an ObservableCollection of its faders that
 * can itself be replaced, and selection state for fader, name and type. The add, remove and delete
 * commands are get-only, whereas SetFaderNamesCommand is settable. RequestUserToDeleteFixtureAsync
 * returns a bool and accepts a cancellation token.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RALBENOR.Data.ViewModels;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.ViewModels.Controls
{
    public interface IFixtureEditorViewModel
    {
        string[] FaderNames { get; }
        ReadOnlyObservableCollection<string> FaderTypes { get; }
        FixturePresenter Fixture { get; set; }
        IFaderInFixtureViewModel SelectedFader { get; set; }
        string SelectedFaderName { get; set; }
        string SelectedFaderType { get; set; }
        ICommand SetFaderNamesCommand { get; set; }
        ICommand RemoveFaderCommand { get; }
        ICommand AddFaderCommand { get; }
        ICommand DeleteCustomFixtureCommand { get; }
        ObservableCollection<IFaderInFixtureViewModel> Faders { get; set; }

        Task<bool> RequestUserToDeleteFixtureAsync(FixturePresenter fixture, CancellationToken cancellationToken);
    }
}
