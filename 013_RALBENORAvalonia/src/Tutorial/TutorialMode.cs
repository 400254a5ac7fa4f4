namespace RALBENOR.Avalonia.Tutorial;

/// <summary>
/// Chooses whether the user advances with a button or by doing the step.
/// </summary>
public enum TutorialMode
{
    /// <summary>
    /// overlay with "next" button.
    /// </summary>
    Passive,
    
    /// <summary>
    /// overlay with user interactions. User cannot press anything else.
    /// </summary>
    Interactive
}
