/*
 * Value-equal pairing of a pixel reference with double X and Y coordinates.
 */
namespace RALBENOR.Data.Models.LedMapping;

public readonly record struct PixelPosition(PixelRef Pixel, double X, double Y);
