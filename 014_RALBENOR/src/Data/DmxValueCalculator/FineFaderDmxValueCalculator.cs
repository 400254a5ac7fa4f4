using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.DmxValueCalculator;

/// <summary>
/// Computes a DMX value for fine (16-bit) fader channels.
/// </summary>
/// <remarks>
/// Fine values supply the lower byte of a 16-bit DMX address. When the scaling
/// factor is at or below <see cref="FineFaderScalingThreshold"/>, the value is
/// multiplied by ten and the scaling factor; otherwise it is used as-is.
/// </remarks>
public class FineFaderDmxValueCalculator : BaseFaderDmxValueCalculator
{
    /// <summary>
    /// Scaling-factor threshold at or below which the fine value is amplified.
    /// </summary>
    public const double FineFaderScalingThreshold = 0.1;

    /// <summary>
    /// Initializes a new instance of the <see cref="FineFaderDmxValueCalculator"/> class.
    /// </summary>
    /// <param name="fader">
    /// The <see cref="IFaderViewModel"/> whose <see cref="IFaderViewModel.DisplayValue"/> feeds the calculation; must not be <see langword="null"/>.
    /// </param>
    public FineFaderDmxValueCalculator(IFaderViewModel fader)
        : base(fader) { }

    /// <summary>
    /// Calculates a DMX value from the fader's value, applying the fine-channel
    /// amplification when the scaling factor drops below the threshold.
    /// </summary>
    /// <param name="scalingFactor">The global DMX scaling factor (typically 0.0 to 1.0).</param>
    /// <returns>The calculated DMX value.</returns>
    /// <remarks>
    /// When <c><paramref name="scalingFactor"/> ≤ <see cref="FineFaderScalingThreshold"/></c>
    /// the value is multiplied by a fixed factor of ten and by the scaling factor.
    /// </remarks>
    public override byte Calculate(double scalingFactor)
    {
        byte value = (byte)Math.Round(base.Fader.DisplayValue);

        // Below or at the 0.1 threshold, the value is scaled by ten times the factor; for example,
        // 200 at 0.05 gives 100. At 0.2 the value passes through unscaled. The cast truncates, and
        // a product above 255 cannot occur while the factor is at most 0.1.
        return scalingFactor <= FineFaderScalingThreshold
            ? (byte)(value * 10 * scalingFactor)
            : value;
    }
}
