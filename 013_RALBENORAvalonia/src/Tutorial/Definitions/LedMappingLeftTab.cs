namespace RALBENOR.Avalonia.Tutorial.Definitions;

/// <summary>
/// Mirrors <c>LedMappingLeftTab</c> in the web target
/// (src-ts/viewModels/userInterface/views/ledMapping/viewModelLedMapping.ts).
/// </summary>
public static class LedMappingLeftTab
{
    /// <summary>
    /// Tab indexes must stay equal to the web values or the tabs will disagree.
    /// </summary>
    public const int Groups = 0;
    public const int Fixtures = 1;
}
