namespace RALBENOR.Avalonia.Models;

/// <summary>
/// What a selection rectangle marks out on a LED mapping canvas.
/// </summary>
public enum SelectionRectangleKind
{
    /// <summary>The rectangle being dragged out by the user right now.</summary>
    Marquee,

    /// <summary>A made selection outline.</summary>
    Selection,
}
