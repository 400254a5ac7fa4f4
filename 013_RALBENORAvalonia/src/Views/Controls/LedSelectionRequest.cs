using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// What the LED canvas asks the page to select: the pixels, how they combine with the current
/// selection, whether whole fixtures are meant, and which phase of a box drag this is.
/// </summary>
public sealed record LedSelectionRequest(IReadOnlyList<PixelRef> Pixels, PixelSelectMode Mode, bool WholeFixtures, LedBoxPhase Box);
