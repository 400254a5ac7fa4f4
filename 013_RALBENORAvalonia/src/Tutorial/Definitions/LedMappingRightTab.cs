namespace RALBENOR.Avalonia.Tutorial.Definitions;

/// <summary>
/// Mirrors <c>LedMappingRightTab</c> in the web target
/// (src-ts/viewModels/userInterface/views/ledMapping/viewModelLedMapping.ts).
/// </summary>
public static class LedMappingRightTab
{
    /// <summary>
    /// Tab indexes must stay equal to the web values or the tabs will disagree.
    /// </summary>
    public const int Canvas = 0;
    public const int Pixels = 1;
}
