using RALBENOR.ViewModels;

namespace RALBENOR.DependencyInjection
{
    /// <summary>
    /// Services built outside the container and handed to it once they exist. The main window
    /// view model is set when MainWindow creates it; until then it is null.
    /// </summary>
    public static class LateBoundServices
    {
        public static IMainWindowViewModel? MainWindowViewModel { get; set; }
    }
}
