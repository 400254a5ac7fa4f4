namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Desirable fractional intensity of a pixel channel (expressed as 16-bit fractional percent).
/// </summary>
/// <param name="Channel">Pixel channel this level refers to</param>
/// <param name="Level">Fractional intensity of the channel.</param>
public readonly record struct PixelLevel(PixelChannel Channel, ushort Level);
