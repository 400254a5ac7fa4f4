/*
 * Says which corner handle, rotation or move a pointer drag performs.
 */
namespace RALBENOR.Avalonia.Models;

public enum ResizeMode
{
    None = 0,

    BottomLeft = 1,
    TopLeft = 2,
    TopRight = 3,
    BottomRight = 4,

    Rotate = 5,
    Move = 6
}
