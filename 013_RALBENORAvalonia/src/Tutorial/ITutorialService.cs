using Avalonia.Controls;

namespace RALBENOR.Avalonia.Tutorial;

/// <summary>
/// A host boundary: the app never holds a tutorial service instance of its own,
/// the composition-owned root view model does. Injecting directly into another
/// tutorial-aware view model would give it a second instance, and the step
/// registrations would then land on whichever instance nobody displays.
/// </summary>
public interface ITutorialService
{
    /// <summary>
    /// Step state is exposed as observables, so views follow changes without polling.
    /// </summary>
    IObservable<TutorialStep> CurrentStep { get; }
    IObservable<bool> IsActive { get; }
    IObservable<int> CurrentStepIndex { get; }
    IObservable<int> TotalSteps { get; }
    
    /// <summary>
    /// Null when no tutorial is running.
    /// </summary>
    string? CurrentPageId { get; }
    
    bool IsTutorialDisabled { get; }
    
    /// <summary>
    /// Restart takes the page and steps again, so a restart does not depend on the previous
    /// session's steps.
    /// </summary>
    void StartTutorial(string pageId, IEnumerable<TutorialStep> steps);
    void AdvanceStep();
    void PreviousStep();
    void SkipTutorial();
    void RestartTutorial(string pageId, IEnumerable<TutorialStep> steps);
    void CancelTutorial();
    void FinishTutorial(bool markAsCompleted);
    
    /// <summary>
    /// Elements are keyed by step id; registering on a second service instance leaves them
    /// invisible to the displayed one.
    /// </summary>
    void RegisterElement(string stepId, Control element);
    void UnregisterElement(string stepId);
    Control? GetRegisteredElement(string stepId);
    
    /// <summary>
    /// whether the current page has been marked as completed.
    /// </summary>
    bool HasCompletedTutorial(string pageId);
    
    /// <summary>
    /// disabling the tutorial system.
    /// </summary>
    void SetTutorialDisabled(bool disabled);
    
    /// <summary>
    /// Clears completion marks for every page, not only the current one.
    /// </summary>
    void ResetAllTutorials();

    /// <summary>
    /// Forwards an external completion signal from the region named in the step definition.
    /// </summary>
    void NotifyInteractiveStepCompleted(string stepId);

    /// <summary>
    /// Raised after a tutorial session ends by any means: finished, cancelled, skipped,
    /// or restarted. The host forwards it to the owner of the registered elements.
    /// </summary>
    event EventHandler<TutorialCompletedEventArgs>? TutorialCompleted;
}
