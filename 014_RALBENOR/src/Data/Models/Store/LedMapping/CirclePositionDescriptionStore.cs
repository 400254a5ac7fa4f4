/*
 * Extends the line position data with a relative radius, stored as a double and defaulting to
 * zero.
 */
namespace RALBENOR.Data.Models.Store.LedMapping;

public sealed class CirclePositionDescriptionStore : LinePositionDescriptionStore
{
    private double _relativeRadius;

    public double RelativeRadius
    {
        get => _relativeRadius;
        set => _relativeRadius = value;
    }
}
