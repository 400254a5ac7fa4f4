namespace RALBENOR.Data.Enums;

/// <summary>
/// The shape along which LED pixels of a strip are placed on the mapping canvas.
/// </summary>
public enum PathType
{
    Line,
    Grid,
    Circle,
    Ellipse,
    Polygon,
}
