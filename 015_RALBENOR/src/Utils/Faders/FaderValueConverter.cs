/*
 * Converts between raw fader values and percentages of a Minimum–Maximum span, and finds the
 * lowest and highest percentage across a group. Every overload reduces to one of the two
 * range-only formulas, taking the span from either a single fader or a handler. The value
 * overloads reject a null source with an exception, while the percent overloads return 0 for it.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Utils.Faders;

public sealed class FaderValueConverter : IFaderValueConverter
{
    /// <summary>
    /// Scales the percentage by the width of the span only, without adding minValue, and drops the
    /// sign. Example: 50% of 0..255 gives 127.5, and -50% of the same span also gives 127.5.
    /// </summary>
    public double ConvertToValue(double percentValue, double minValue, double maxValue)
    {
        double range = maxValue - minValue;
        double rawValue = Math.Abs(percentValue * range / 100);
        return rawValue;
    }

    public double ConvertToValue(double percentValue, IFaderViewModel fader)
    {
        // Guard throws ArgumentNullException here instead of returning a default, unlike the
        // percent conversions below.
        Guard.IsNotNull(fader);
        double rangeMin = fader.Minimum;
        double rangeMax = fader.Maximum;
        return ConvertToValue(percentValue, rangeMin, rangeMax);
    }

    public double ConvertToValue(double percentValue, IFaderUserValueHandler handler)
    {
        Guard.IsNotNull(handler);
        double rangeMin = handler.Minimum;
        double rangeMax = handler.Maximum;
        return ConvertToValue(percentValue, rangeMin, rangeMax);
    }

    public double ConvertUserValueToPercent(IFaderViewModel fader)
    {
        double result = 0;

        // A null fader gives 0%, which the limit searches below then count as a real value.
        if (fader != null)
        {
            result = ConvertToPercent(fader, fader.UserValue);
        }

        return result;
    }

    public double ConvertValueToPercent(IFaderUserValueHandler handler)
    {
        double result = 0;

        if (handler != null)
        {
            result = ConvertToPercent(handler, handler.UserValue);
        }

        return result;
    }

    public double ConvertToPercent(IFaderViewModel fader, double faderValue)
    {
        double result = 0;

        if (fader != null)
        {
            double rangeMin = fader.Minimum;
            double rangeMax = fader.Maximum;
            result = ConvertToPercent(faderValue, rangeMin, rangeMax);
        }

        return result;
    }

    public double ConvertToPercent(IFaderUserValueHandler handler, double handlerValue)
    {
        double result = 0;

        if (handler != null)
        {
            double rangeMin = handler.Minimum;
            double rangeMax = handler.Maximum;
            result = ConvertToPercent(handlerValue, rangeMin, rangeMax);
        }

        return result;
    }

    /// <summary>
    /// Inverse of the width-only scaling: 127.5 in 0..255 gives 50. Unlike ConvertToValue the sign
    /// is kept. Because these are doubles, an equal min and max yields an infinity or NaN instead
    /// of an exception.
    /// </summary>
    public double ConvertToPercent(double faderValue, double min, double max)
    {
        double range = max - min;
        double percentValue = faderValue * 100 / range;
        return percentValue;
    }

    /// <summary>
    /// Tracks the lowest and highest percentage. After the first item sets both ends, no value can
    /// be both a new low and a new high, so the else-if chain misses nothing. A null entry counts
    /// as 0%, and an empty or null list gives (0, 0).
    /// </summary>
    public (double, double) GetLimitsInPercent(IReadOnlyList<IFaderViewModel> faders)
    {
        (double, double) result = (0d, 0d);

        if (faders != null)
        {
            for (int i = 0; i < faders.Count; i++)
            {
                IFaderViewModel fader = faders[i];
                double percentValue = ConvertUserValueToPercent(fader);

                if (i == 0)
                {
                    result.Item1 = percentValue;
                    result.Item2 = percentValue;
                }
                else if (percentValue < result.Item1)
                {
                    result.Item1 = percentValue;
                }
                else if (percentValue > result.Item2)
                {
                    result.Item2 = percentValue;
                }
            }
        }

        // Clamping happens only at the end, on the two extremes. Example: 30%, 120% and 10% give
        // (10, 120), which becomes (10, 100).
        result.Item1 = Math.Clamp(result.Item1, 0, 100);
        result.Item2 = Math.Clamp(result.Item2, 0, 100);
        return result;
    }

    /// <summary>
    /// Same search as above, reading each handler's UserValue against that handler's own range.
    /// </summary>
    public (double, double) GetLimitsInPercent(IReadOnlyList<IFaderUserValueHandler> handlers)
    {
        (double, double) result = (0d, 0d);

        if (handlers != null)
        {
            for (int i = 0; i < handlers.Count; i++)
            {
                IFaderUserValueHandler handler = handlers[i];
                double percentValue = ConvertValueToPercent(handler);

                if (i == 0)
                {
                    result.Item1 = percentValue;
                    result.Item2 = percentValue;
                }
                else if (percentValue < result.Item1)
                {
                    result.Item1 = percentValue;
                }
                else if (percentValue > result.Item2)
                {
                    result.Item2 = percentValue;
                }
            }
        }

        result.Item1 = Math.Clamp(result.Item1, 0, 100);
        result.Item2 = Math.Clamp(result.Item2, 0, 100);
        return result;
    }
}
