namespace RALBENOR.Avalonia.Tutorial;

/// <summary>
/// One step of a page tour: the element registered under <see cref="Id"/> is highlighted and the
/// popup shows the title, body and tips.
/// </summary>
public sealed record TutorialStep(string Id, string Title, string Body)
{
    public IReadOnlyList<string> Tips { get; init; } = Array.Empty<string>();

    public TutorialMode Mode { get; init; } = TutorialMode.Passive;

    public TooltipPosition Position { get; init; } = TooltipPosition.Auto;

    public SpotlightShape Spotlight { get; init; } = SpotlightShape.RoundedRect;
}
