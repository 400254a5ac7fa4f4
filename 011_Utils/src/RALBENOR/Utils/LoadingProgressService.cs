/*
 * Tracks startup loading progress: callers advance through fixed stages with SetStage, each mapped
 * to a progress percentage and a status message key, and finish with Complete. Every change is
 * published twice, through ReactiveUI property notifications and through the ProgressChanged and
 * StatusMessageKeyChanged events.
 */
using ReactiveUI;

namespace RALBENOR.Utils;

/// <summary>
/// Implements <see cref="ILoadingProgressService" /> by mapping loading stages to progress values and message keys
/// </summary>
public sealed class LoadingProgressService : ReactiveObject, ILoadingProgressService
{
    private record StageInfo(double TargetProgress, string MessageKey);

    /// <summary>
    /// Stage targets rise from 5 to 100, and SetStage ignores any stage missing from this map.
    /// Message keys do not always match stage names; for example, BuildingControls shows
    /// Splash_LoadingShows at 80.
    /// </summary>
    private static readonly Dictionary<LoadingStage, StageInfo> _stageMap = new()
    {
        [LoadingStage.InitializingServices] = new(5, "Splash_InitializingServices"),
        [LoadingStage.LoadingResources] = new(10, "Splash_LoadingResources"),
        [LoadingStage.PreparingInterface] = new(20, "Splash_PreparingInterface"),
        [LoadingStage.LoadingScenes] = new(25, "Splash_LoadingScenes"),
        [LoadingStage.CreatingWindow] = new(30, "Splash_CreatingWindow"),
        [LoadingStage.BuildingControls] = new(80, "Splash_LoadingShows"),
        [LoadingStage.LoadingShow] = new(95, "Splash_Finalizing"),
        [LoadingStage.Finalizing] = new(100, "Splash_Ready")
    };

    /// <inheritdoc />
    public double Progress
    {
        get => _progress;
        private set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    private double _progress = 0;

    /// <inheritdoc />
    public string StatusMessageKey
    {
        get => _statusMessageKey;
        private set => this.RaiseAndSetIfChanged(ref _statusMessageKey, value);
    }

    private string _statusMessageKey = "Splash_Starting";

    /// <inheritdoc />
    public event EventHandler<double>? ProgressChanged;

    /// <inheritdoc />
    public event EventHandler<string>? StatusMessageKeyChanged;

    /// <inheritdoc />
    public void SetStage(LoadingStage stage)
    {
        // An unknown stage leaves progress and message untouched and raises no events.
        if (!_stageMap.TryGetValue(stage, out var info))
        {
            return;
        }

        Progress = info.TargetProgress;
        StatusMessageKey = info.MessageKey;

        // These events fire on every call, even when the values equal the previous ones and
        // RaiseAndSetIfChanged raised nothing.
        ProgressChanged?.Invoke(this, Progress);
        StatusMessageKeyChanged?.Invoke(this, StatusMessageKey);
    }

    /// <inheritdoc />
    public void Complete()
    {
        Progress = 100;
        StatusMessageKey = "Splash_Ready";

        ProgressChanged?.Invoke(this, Progress);
        StatusMessageKeyChanged?.Invoke(this, StatusMessageKey);
    }
}
