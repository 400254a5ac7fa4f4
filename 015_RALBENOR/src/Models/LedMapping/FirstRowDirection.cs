/*
 * Offers two directions for the first row: left to right, or right to left.
 */
namespace RALBENOR.Models.LedMapping;

public enum FirstRowDirection
{
    LeftToRight,
    RightToLeft
}
