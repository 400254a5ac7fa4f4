/*
 * Presents two faders as one 16-bit value. Reads merge the faders' values through
 * SixteenBitHelper.Combine. Writes split the value with SixteenBitHelper.Separate and push each
 * half to its fader as a user action. The handler stores no value of its own, so every read
 * reflects the faders' current state.
 */
using System.Collections.Generic;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Faders;

public sealed class Fader16BitHandler : IFaderUserValueHandler
{
    /// <summary>
    /// Both faders are required, and Guard.IsNotNull throws ArgumentNullException on null. Faders
    /// lists the most significant fader first.
    /// </summary>
    public Fader16BitHandler(IFaderViewModel mostSignificantPart, IFaderViewModel leastSignificantPart)
    {
        Guard.IsNotNull(mostSignificantPart);
        Guard.IsNotNull(leastSignificantPart);

        this.MostSignificantPartFader = mostSignificantPart;
        this.LeastSignificantPartFader = leastSignificantPart;

        this.Faders = new List<IFaderViewModel>
        {
            this.MsbFader,
            this.LsbFader
        };
    }

    public IEnumerable<IFaderViewModel> Faders { get; }

    private IFaderViewModel LsbFader => this.LeastSignificantPartFader;

    private IFaderViewModel MsbFader => this.MostSignificantPartFader;
        
    public double UserValue
    {
        get
        {
            var lsbValue = this.LsbFader.UserValue;
            var msbValue = this.MsbFader.UserValue;

            return Combine(lsbValue, msbValue);
        }

        // The least significant half is written before the most significant one.
        set
        {
            var (lsbValue, msbValue) = Separate(value);

            this.LsbFader.SetFaderValueByUserAction(lsbValue);
            this.MsbFader.SetFaderValueByUserAction(msbValue);
        }
    }

    /// <summary>
    /// Reads and writes exactly like UserValue, through the faders' UserValue and
    /// SetFaderValueByUserAction.
    /// </summary>
    public double Value
    {
        get
        {
            var lsbValue = this.LsbFader.UserValue;
            var msbValue = this.MsbFader.UserValue;

            return Combine(lsbValue, msbValue);
        }

        set
        {
            var (lsbValue, msbValue) = Separate(value);

            this.LsbFader.SetFaderValueByUserAction(lsbValue);
            this.MsbFader.SetFaderValueByUserAction(msbValue);
        }
    }

    /// <summary>
    /// Treats the byte as the coarse level: the fine fader is zeroed first, then the coarse fader
    /// gets value, giving the equivalent of Combine(0, value).
    /// </summary>
    public void SetValue(byte value)
    {
        this.LsbFader.SetFaderValueByUserAction(0);
        this.MsbFader.SetFaderValueByUserAction(value);
    }

    /// <summary>
    /// Bounds are combined per fader, so they follow each fader's own Minimum and Maximum rather
    /// than FullScale.
    /// </summary>
    public double Maximum
    {
        get
        {
            var lsbValue = this.LsbFader.Maximum;
            var msbValue = this.MsbFader.Maximum;

            return Combine(lsbValue, msbValue);
        }
    }

    public double Minimum
    {
        get
        {
            var lsbValue = this.LsbFader.Minimum;
            var msbValue = this.MsbFader.Minimum;

            return Combine(lsbValue, msbValue);
        }
    }

    /// <summary>
    /// Fixed at the combination of two full 255 halves, independent of the faders' own bounds.
    /// </summary>
    public double FullScale => Combine(255d, 255d);

    private IFaderViewModel LeastSignificantPartFader { get; }

    private IFaderViewModel MostSignificantPartFader { get; }

    public static double Combine(double leastSignificantPart, double mostSignificantPart) => SixteenBitHelper.Combine(leastSignificantPart, mostSignificantPart);

    public static (double leastSignificantPart, double mostSignificantPart) Separate(double faderValue) => SixteenBitHelper.Separate(faderValue);
}
