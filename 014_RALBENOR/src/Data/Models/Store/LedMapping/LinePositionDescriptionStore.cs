/*
 * Keeps a relative center point and a rotation angle for a line layout;
 * CirclePositionDescriptionStore extends it, so it stays unsealed.
 */
namespace RALBENOR.Data.Models.Store.LedMapping;

public class LinePositionDescriptionStore : PositionDescriptionStore
{
    private double _relativeCenterX;
    private double _relativeCenterY;
    /// <summary>
    /// Holds whole numbers only, unlike the double center coordinates.
    /// </summary>
    private int _rotateAngle;

    public double RelativeCenterX
    {
        get => _relativeCenterX;
        set => _relativeCenterX = value;
    }
    public double RelativeCenterY
    {
        get => _relativeCenterY;
        set => _relativeCenterY = value;
    }

    public int RotateAngle
    {
        get => _rotateAngle;
        set => _rotateAngle = value;
    }
}
