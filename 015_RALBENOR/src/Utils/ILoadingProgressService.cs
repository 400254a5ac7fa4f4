namespace RALBENOR.Utils;

/// <summary>
/// Reports the progress of the program's start to the splash window.
/// </summary>
public interface ILoadingProgressService
{
    /// <summary>Progress from 0 to 100.</summary>
    double Progress { get; }

    /// <summary>Localization key of the current status message.</summary>
    string StatusMessageKey { get; }

    /// <summary>Raised with the progress on every stage change.</summary>
    event EventHandler<double>? ProgressChanged;

    /// <summary>Raised with the message key on every stage change.</summary>
    event EventHandler<string>? StatusMessageKeyChanged;

    /// <summary>Moves to the given stage.</summary>
    void SetStage(LoadingStage stage);

    /// <summary>Marks the start as finished.</summary>
    void Complete();
}
