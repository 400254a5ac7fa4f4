/*
 * Names six moves: four directional shifts and two flips, one flip for each axis.
 */
namespace RALBENOR.Models.Enums;

public enum MoveType
{
    Right,
    Left,
    Up,
    Down,
    FlipX,
    FlipY
}
