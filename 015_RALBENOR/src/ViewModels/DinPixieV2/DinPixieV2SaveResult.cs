namespace RALBENOR.ViewModels.DinPixieV2;

using System.Collections.Generic;

/// <summary>
/// What a save attempt concluded with, published for the host overlay to display.
/// </summary>
public sealed record DinPixieV2SaveResult(
    string Headline,
    DinPixieV2SaveResultSeverity Severity,
    IReadOnlyList<DinPixieV2SaveResultLine> Lines,
    bool OffersReload = false)
{
    /// <summary>Whether there is anything to show beyond the headline.</summary>
    public bool HasLines => Lines.Count > 0;
}

/// <summary>
/// One summary line, typed so the host can mark errors and ease the rest.
/// </summary>
public sealed record DinPixieV2SaveResultLine(DinPixieV2SaveResultLineKind Kind, string Text);
