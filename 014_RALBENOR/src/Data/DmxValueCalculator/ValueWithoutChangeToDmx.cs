using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.DmxValueCalculator;

/// <summary>
/// Computes a DMX value without applying the scaling factor.
/// </summary>
/// <remarks>
/// Returns the rounded <see cref="IFaderViewModel.DisplayValue"/> unchanged.
/// </remarks>
public sealed class ValueWithoutChangeToDmx : BaseFaderDmxValueCalculator
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ValueWithoutChangeToDmx"/> class.
    /// </summary>
    /// <param name="fader">
    /// The <see cref="IFaderViewModel"/> whose <see cref="IFaderViewModel.DisplayValue"/> is read and rounded; must not be <see langword="null"/>.
    /// </param>
    public ValueWithoutChangeToDmx(IFaderViewModel fader)
        : base(fader) { }

    /// <summary>
    /// Calculates a value from the fader's value.
    /// </summary>
    /// <param name="scalingFactor">The global DMX scaling factor; it does not change the resulting value.</param>
    /// <returns>The rounded fader value as a <see langword="byte" />, unscaled.</returns>
    /// <remarks>
    /// The fader value is rounded and then truncated to a <see cref="byte"/> ignoring the scaling factor.
    /// </remarks>
    public override byte Calculate(double scalingFactor) =>
        (byte)Math.Round(Fader.DisplayValue);
}
