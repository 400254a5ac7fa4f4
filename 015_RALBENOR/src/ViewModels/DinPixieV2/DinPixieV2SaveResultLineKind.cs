namespace RALBENOR.ViewModels.DinPixieV2;

/// <summary>
/// What a summary line says, so the overlay can colour it without parsing the text.
/// </summary>
public enum DinPixieV2SaveResultLineKind
{
    /// <summary>A statement of fact, such as the card's current state.</summary>
    Info,
    /// <summary>A change that was applied.</summary>
    Changed,
    /// <summary>A value the card corrected on its own.</summary>
    Adjusted,
    /// <summary>Something that could not be applied.</summary>
    Error,
    /// <summary>Something to be aware of that did not prevent the save.</summary>
    Warning,
}
