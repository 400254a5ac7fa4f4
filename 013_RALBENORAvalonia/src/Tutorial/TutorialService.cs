/*
 * Runs a step-by-step tour for one page. StartTutorial loads the steps and shows the first;
 * AdvanceStep, PreviousStep and interactive-step signals move between steps; End resets all state
 * and raises TutorialCompleted. Progress is published through BehaviorSubjects, so a late
 * subscriber gets the current step, index, count and active flag at once. Controls register under
 * step ids so a step's target can be looked up. A non-null CurrentPageId means a tour is running.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Controls;
using RALBENOR.Data;
using RALBENOR.Data.Services;

namespace RALBENOR.Avalonia.Tutorial;

/// <summary>
/// Runs one page tour at a time. Completion marks and the "don't show" switch live in the
/// application settings' <see cref="TutorialSettings"/> and are saved whenever they change.
/// </summary>
public sealed class TutorialService : ITutorialService
{
    private readonly IAppSettings _appSettings;
    private readonly Dictionary<string, Control> _elements = new();
    /// <summary>
    /// These starting values (no step, inactive, index -1, count 0) are the same values End
    /// restores.
    /// </summary>
    private readonly BehaviorSubject<TutorialStep?> _currentStep = new(null);
    private readonly BehaviorSubject<bool> _isActive = new(false);
    private readonly BehaviorSubject<int> _currentStepIndex = new(-1);
    private readonly BehaviorSubject<int> _totalSteps = new(0);
    private IReadOnlyList<TutorialStep> _steps = Array.Empty<TutorialStep>();

    public TutorialService(IAppSettings appSettings)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
    }

    /// <summary>
    /// Filters out the null that _currentStep holds between tours, so subscribers only see real
    /// steps. The end of a tour shows up on IsActive instead.
    /// </summary>
    public IObservable<TutorialStep> CurrentStep => _currentStep.Where(s => s is not null)!;
    public IObservable<bool> IsActive => _isActive;
    public IObservable<int> CurrentStepIndex => _currentStepIndex;
    public IObservable<int> TotalSteps => _totalSteps;

    public string? CurrentPageId { get; private set; }

    public bool IsTutorialDisabled => _appSettings.TutorialSettings.DontShowTutorials;

    public event EventHandler<TutorialCompletedEventArgs>? TutorialCompleted;

    public void StartTutorial(string pageId, IEnumerable<TutorialStep> steps)
    {
        ArgumentException.ThrowIfNullOrEmpty(pageId);
        var list = steps?.ToList() ?? throw new ArgumentNullException(nameof(steps));
        // Returning here leaves any tour that is already running untouched.
        if (IsTutorialDisabled || list.Count == 0)
        {
            return;
        }

        if (CurrentPageId is not null)
        {
            // Ends the running tour without a completion mark, so TutorialCompleted fires for the
            // old page before the new one starts.
            End(false);
        }

        CurrentPageId = pageId;
        _steps = list;
        // The count and the active flag are published before GoTo(0), so CurrentStep subscribers
        // find the totals already set.
        _totalSteps.OnNext(list.Count);
        _isActive.OnNext(true);
        GoTo(0);
    }

    public void AdvanceStep()
    {
        if (CurrentPageId is null)
        {
            return;
        }

        // With 3 steps at index 2, 3 >= 3 finishes and marks the page completed. At index 1 the
        // tour moves on to step 2.
        if (_currentStepIndex.Value + 1 >= _steps.Count)
        {
            FinishTutorial(true);
            return;
        }

        GoTo(_currentStepIndex.Value + 1);
    }

    public void PreviousStep()
    {
        // Has no effect on the first step or when no tour is running.
        if (CurrentPageId is not null && _currentStepIndex.Value > 0)
        {
            GoTo(_currentStepIndex.Value - 1);
        }
    }

    /// <summary>Skipping counts as seen: the page is marked completed.</summary>
    public void SkipTutorial() => FinishTutorial(true);

    public void RestartTutorial(string pageId, IEnumerable<TutorialStep> steps)
    {
        if (CurrentPageId is not null)
        {
            End(false);
        }

        // The completion mark is cleared and saved first, but StartTutorial still declines to
        // start when tutorials are disabled.
        _appSettings.TutorialSettings.SetTutorialCompleted(pageId, false);
        _appSettings.Save();
        StartTutorial(pageId, steps);
    }

    public void CancelTutorial() => End(false);

    public void FinishTutorial(bool markAsCompleted) => End(markAsCompleted);

    public void RegisterElement(string stepId, Control element)
    {
        ArgumentException.ThrowIfNullOrEmpty(stepId);
        // Registering a step id again replaces the earlier control.
        _elements[stepId] = element ?? throw new ArgumentNullException(nameof(element));
    }

    public void UnregisterElement(string stepId) => _elements.Remove(stepId);

    public Control? GetRegisteredElement(string stepId) => _elements.GetValueOrDefault(stepId);

    public bool HasCompletedTutorial(string pageId) => _appSettings.TutorialSettings.HasCompletedTutorial(pageId);

    public void SetTutorialDisabled(bool disabled)
    {
        _appSettings.TutorialSettings.DontShowTutorials = disabled;
        _appSettings.Save();
        if (disabled)
        {
            // Disabling ends a running tour without marking it completed.
            End(false);
        }
    }

    public void ResetAllTutorials()
    {
        _appSettings.TutorialSettings.ResetAllTutorials();
        _appSettings.Save();
    }

    /// <summary>Only the interactive step on screen advances; a signal for any other is ignored.</summary>
    public void NotifyInteractiveStepCompleted(string stepId)
    {
        if (_currentStep.Value is { Mode: TutorialMode.Interactive } step && step.Id == stepId)
        {
            AdvanceStep();
        }
    }

    private void GoTo(int index)
    {
        _currentStepIndex.OnNext(index);
        // No bounds check is made, so callers keep index within _steps.
        _currentStep.OnNext(_steps[index]);
    }

    private void End(bool markAsCompleted)
    {
        // The id is read before being cleared so it can be marked and reported. With no tour
        // running, End raises no event.
        var pageId = CurrentPageId;
        if (pageId is null)
        {
            return;
        }

        if (markAsCompleted)
        {
            _appSettings.TutorialSettings.MarkTutorialCompleted(pageId);
            _appSettings.Save();
        }

        // State is cleared before anything is published, so handlers of the subjects and of
        // TutorialCompleted see no tour running and may start a new one.
        CurrentPageId = null;
        _steps = Array.Empty<TutorialStep>();
        _currentStepIndex.OnNext(-1);
        _totalSteps.OnNext(0);
        _currentStep.OnNext(null);
        _isActive.OnNext(false);
        TutorialCompleted?.Invoke(this, new TutorialCompletedEventArgs(pageId, markAsCompleted));
    }
}
