using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.DmxValueCalculator;

/// <summary>
/// Computes a DMX value for coarse fader attributes.
/// </summary>
/// <remarks>
/// Coarse values map 1:1 to the byte range, so the calculated DMX value is
/// simply the rounded <see cref="IFaderViewModel.DisplayValue"/> scaled by the supplied factor.
/// </remarks>
public class CoarseFaderDmxValueCalculator :
    BaseFaderDmxValueCalculator
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CoarseFaderDmxValueCalculator"/> class.
    /// </summary>
    /// <param name="fader">
    /// The <see cref="IFaderViewModel"/> whose <see cref="IFaderViewModel.DisplayValue"/> feeds the calculation; must not be <see langword="null"/>.
    /// </param>
    public CoarseFaderDmxValueCalculator(IFaderViewModel fader)
        : base(fader) { }

    /// <summary>
    /// Calculates a DMX value from the fader's current display value using the supplied scaling factor.
    /// </summary>
    /// <param name="scalingFactor">The global DMX scaling factor (typically 0.0 to 1.0).</param>
    /// <returns>The scaled DMX value, rounded to the nearest whole number.</returns>
    /// <remarks>
    /// The fader value is rounded to the nearest whole number before being multiplied by
    /// <paramref name="scalingFactor"/>, and the product is then converted to a byte
    /// (which rounds the fractional part).
    /// </remarks>
    public override byte Calculate(double scalingFactor)
    {
        // The value is rounded to a byte first and then scaled, and Convert.ToByte rounds the
        // product to even; for example, 200 with a factor of 0.5 gives 100, and 5 with 0.5 gives
        // 2.5, which becomes 2. Convert.ToByte throws OverflowException above 255.
        return Convert.ToByte((byte)Math.Round(base.Fader.DisplayValue) * scalingFactor);
    }
}
