namespace RALBENOR.Data;

/// <summary>
/// Tutorial completion tracking settings
/// </summary>
public class TutorialSettings
{
    /// <summary>
    /// Whether to suppress all tutorial popups
    /// </summary>
    public bool DontShowTutorials { get; set; } = false;

    /// <summary>
    /// Whether the main tutorial has been completed
    /// </summary>
    public bool CompletedMainTutorial { get; set; } = false;

    /// <summary>
    /// Whether the LED Mapping tutorial has been completed
    /// </summary>
    public bool CompletedLedMappingTutorial { get; set; } = false;

    /// <summary>
    /// Whether the Patch tutorial has been completed
    /// </summary>
    public bool CompletedPatchTutorial { get; set; } = false;

    /// <summary>
    /// Whether the Programs tutorial has been completed
    /// </summary>
    public bool CompletedProgramsTutorial { get; set; } = false;

    /// <summary>
    /// Whether the Shows tutorial has been completed
    /// </summary>
    public bool CompletedShowsTutorial { get; set; } = false;

    /// <summary>
    /// Whether the Input tutorial has been completed
    /// </summary>
    public bool CompletedInputTutorial { get; set; } = false;

    /// <summary>
    /// Reset all tutorial completion flags
    /// </summary>
    public void ResetAllTutorials()
    {
        // DontShowTutorials is a user preference rather than a completion flag, so it is kept.
        CompletedMainTutorial = false;
        CompletedLedMappingTutorial = false;
        CompletedPatchTutorial = false;
        CompletedProgramsTutorial = false;
        CompletedShowsTutorial = false;
        CompletedInputTutorial = false;
    }

    /// <summary>
    /// Check if a specific tutorial has been completed
    /// </summary>
    public bool HasCompletedTutorial(string pageId)
    {
        // The match is exact and case-sensitive. Null or unknown ids report false, and the keys
        // must stay the same as in SetTutorialCompleted.
        return pageId switch
        {
            "Main" => CompletedMainTutorial,
            "LedMapping" => CompletedLedMappingTutorial,
            "Patch" => CompletedPatchTutorial,
            "Programs" => CompletedProgramsTutorial,
            "Shows" => CompletedShowsTutorial,
            "Input" => CompletedInputTutorial,
            _ => false
        };
    }

    /// <summary>
    /// Mark a tutorial as completed
    /// </summary>
    public void SetTutorialCompleted(string pageId, bool completed)
    {
        // Unknown or null ids are ignored without an error. A new tutorial needs a case here, in
        // HasCompletedTutorial and in ResetAllTutorials.
        switch (pageId)
        {
            case "Main":
                CompletedMainTutorial = completed;
                break;
            case "LedMapping":
                CompletedLedMappingTutorial = completed;
                break;
            case "Patch":
                CompletedPatchTutorial = completed;
                break;
            case "Programs":
                CompletedProgramsTutorial = completed;
                break;
            case "Shows":
                CompletedShowsTutorial = completed;
                break;
            case "Input":
                CompletedInputTutorial = completed;
                break;
        }
    }

    /// <summary>
    /// Mark a tutorial as completed (convenience method)
    /// </summary>
    public void MarkTutorialCompleted(string pageId)
    {
        SetTutorialCompleted(pageId, true);
    }
}
