/*
 * Four rotations in quarter-turn steps: none, 90° clockwise, 180°, 90° counter-clockwise.
 */
namespace RALBENOR.Data.Models;

public enum DisplayRotation
{
    None,
    Clockwise90,
    OneEighty,
    CounterClockwise90
}
