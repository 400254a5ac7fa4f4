namespace RALBENOR.Utils;

/// <summary>
/// Stages of the program's start, in the order they are reached; the splash progress rises with them.
/// </summary>
public enum LoadingStage
{
    InitializingServices,
    LoadingResources,
    PreparingInterface,
    LoadingScenes,
    ScenesLoaded,
    CanvasInitialized,
    CreatingWindow,
    MainWindowCreated,
    ViewModelInitialized,
    BuildingControls,
    LoadingShow,
    ShowLoaded,
    Finalizing,
    FinalizingInitialization
}
