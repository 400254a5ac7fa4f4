/*
 * Declares the main window contract, which exposes a fixtures view model with view-visibility
 * flags and view-switching commands, and lets DevicesPageViewModel reach that main window and hold
 * its own patch canvas.
 */
namespace RALBENOR.ViewModels;

using global::RALBENOR.Avalonia.ViewModels;
using System.Windows.Input;
using OxyPlot;

public interface IMainWindowViewModel
{
    public IFixturesViewModel FixturesViewModel { get; }
}

public interface IFixturesViewModel
{
    bool DevicesViewVisible { get; }
    ICommand SelectUniverseViewCommand { get; }
    bool FixturesViewVisible { get; }
    ICommand SelectChannelViewCommand { get; }
}

public partial class DevicesPageViewModel : PageViewModel
{
    private readonly IMainWindowViewModel _mainWindowViewModel;
    public IMainWindowViewModel MainWindowViewModel => _mainWindowViewModel;
    public PatchCanvasView PatchCanvas { get; } = new();
}
