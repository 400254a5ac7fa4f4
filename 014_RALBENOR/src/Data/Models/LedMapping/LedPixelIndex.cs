/*
 * Wraps a single LedPixelStore that is created with the index and can't be reassigned.
 */
namespace RALBENOR.Data.Models.LedMapping;

public sealed class LedPixelIndex
{
    public LedPixelStore Pixels { get; } = new();
}
