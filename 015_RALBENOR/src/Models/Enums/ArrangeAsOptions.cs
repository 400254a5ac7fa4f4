/*
 * Layout choices for arranging items: none, a line, an ellipse or a grid.
 */
namespace RALBENOR.Models.Enums;

public enum ArrangeAsOptions
{
    None,
    Line,
    Ellipse,
    Grid
}
