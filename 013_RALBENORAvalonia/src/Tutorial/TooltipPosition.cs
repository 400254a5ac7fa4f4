/*
 * Side on which a tooltip sits next to its target; Auto names no fixed side.
 */
namespace RALBENOR.Avalonia.Tutorial;

public enum TooltipPosition
{
    Auto,
    Top,
    Bottom,
    Left,
    Right
}
