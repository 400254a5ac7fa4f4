namespace RALBENOR.Avalonia.Views.Controls
{
    /// <summary>
    /// Describes one segment shown on a color wheel ring.
    /// </summary>
    public record ColorWheelSegmentData(
        string Name,
        int Index,
        string? PrimaryColorHex,
        string? SecondaryColorHex,
        bool IsSplitColor,
        bool IsNumberedOnly,
        string DisplayLabel,
        bool IsSelected);
}
