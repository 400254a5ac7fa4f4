/*
 * Two-way direction flag; Forward is the zero value and the default.
 */
namespace RALBENOR.Rendering.Utils;

public enum Direction
{
    Forward,
    Backward
}
