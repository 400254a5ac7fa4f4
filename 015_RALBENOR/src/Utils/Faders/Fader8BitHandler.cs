/*
 * Wraps a single fader as an 8-bit handler, passing reads through and clamping writes to 0–255
 * before applying them as user actions.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Faders;

public sealed class Fader8BitHandler : IFaderUserValueHandler
{
    public Fader8BitHandler(IFaderViewModel fader)
    {
        Guard.IsNotNull(fader);

        this.Fader = fader;

        this.Faders = new[] { this.EightBitValueFader };
    }

    public IEnumerable<IFaderViewModel> Faders { get; }

    private IFaderViewModel Fader { get; }

    private IFaderViewModel EightBitValueFader => this.Fader;

    public double UserValue
    {
        get => this.EightBitValueFader.UserValue;
        // Clamping means 300 is written as 255 and -5 as 0.
        set => this.EightBitValueFader.SetFaderValueByUserAction(Math.Clamp(value, 0d, 255d));

    }

    public double Value
    {
        // Unlike UserValue, reads the fader's DisplayValue, while the setter clamps the same way.
        get => this.EightBitValueFader.DisplayValue;
        set => this.EightBitValueFader.SetFaderValueByUserAction(Math.Clamp(value, 0d, 255d));
    }

    public void SetValue(byte value) => Value = value;

    public double Maximum => this.EightBitValueFader.Maximum;

    public double Minimum => this.EightBitValueFader.Minimum;

    /// <summary>
    /// Constant 255 regardless of the fader's Maximum.
    /// </summary>
    public double FullScale => 255d;
}
