using CommunityToolkit.Diagnostics;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.DmxValueCalculator;

/// <summary>
/// Base class for fader-based DMX value calculators.
/// </summary>
public abstract class BaseFaderDmxValueCalculator : IDmxValueCalculator
{
    private readonly IFaderViewModel fader;

    /// <summary>
    /// Initializes a new instance of the <see cref="BaseFaderDmxValueCalculator"/> class.
    /// </summary>
    /// <param name="fader">The <see cref="IFaderViewModel"/> whose value is to be used when calculating a DMX value.</param>
    /// <exception cref="ArgumentNullException"><paramref name="fader"/> is <see langword="null"/>.</exception>
    public BaseFaderDmxValueCalculator(IFaderViewModel fader)
    {
        // Guard throws ArgumentNullException, so derived calculators can read Fader without null
        // checks.
        Guard.IsNotNull(fader);

        this.fader = fader;
    }

    /// <summary>
    /// Gets the <see cref="IFaderViewModel"/> linked to this instance.
    /// </summary>
    protected IFaderViewModel Fader
    {
        get { return this.fader; }
    }

    /// <summary>
    /// Calculates a value for transmission via DMX512 protocol.
    /// </summary>
    /// <param name="scaleFactor">Value to multiply the <see cref="Fader"/> value with.</param>
    /// <returns>A <see langword="byte" /> value between 0 and 255.</returns>
    public abstract byte Calculate(double scaleFactor);
}
