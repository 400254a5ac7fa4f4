using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.DmxValueCalculator;

/// <summary>
/// Computes a DMX value for compound dimmer faders whose dimmer range is bounded.
/// </summary>
/// <remarks>The scaling factor is applied only to values within the fader's lower and upper bounds.</remarks>
public class CompoundDimmerDmxValueCalculator : BaseFaderDmxValueCalculator
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CompoundDimmerDmxValueCalculator"/> class.
    /// </summary>
    /// <param name="fader">
    /// The <see cref="IFaderViewModel"/> to calculate a DMX value for; must not be <see langword="null"/>.
    /// </param>
    public CompoundDimmerDmxValueCalculator(IFaderViewModel fader)
        : base(fader) { }

    /// <summary>
    /// Calculates a DMX value from the fader's value.
    /// </summary>
    /// <param name="scalingFactor">The value to multiply the fader value by.</param>
    /// <returns>A <see langword="byte" /> value between 0 and 255.</returns>
    public override byte Calculate(double scalingFactor)
    {
        byte value = (byte)Math.Round(base.Fader.DisplayValue);
        byte lowerBound = base.Fader.LowerBound;
        byte upperBound = base.Fader.UpperBound;

        // Note: must check for equal either side
        return value >= lowerBound && value <= upperBound
              ? ScaleDmxValue(scalingFactor, value, lowerBound)
              : value;
    }

    /// <summary>
    /// Method kept for reuse in other classes<br/>
    /// <b>Formula:</b> (value - lowerBound) * scalingFactor + lowerBound
    /// </summary>
    /// <param name="scalingFactor">A value greater than or equal to 0 and less than or equal to 1.</param>
    /// <param name="value">The value to be scaled.</param>
    /// <param name="lowerBound">The lower bound of the scaled range.</param>
    /// <returns>A byte value which is 0 or greater and 255 or less.</returns>
    public static byte ScaleDmxValue(double scalingFactor, byte value, byte lowerBound)
        => (byte)((value - lowerBound) * scalingFactor + lowerBound);
}
