using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.ColorScience;

/// <summary>
/// Converts RGB or CMY color intent into appropriate LED channel values
/// for a specific fixture based on available emitter primaries.
/// Supports basic RGB, CMY, RGBW, RGBWA, RGBWA-UV, and RGBAL configurations.
/// </summary>
public sealed class SmartColorMixer
{
    // Share of the extended value driven into the UV channel
    private const double UvContributionFactor = 0.8;

    private readonly Dictionary<ChannelType, double> _cmyResultBuffer;
    private readonly LedPrimary[] _leds;
    private readonly bool _hasAmber;
    private readonly bool _hasCmy;
    private readonly bool _hasCto;
    private readonly bool _hasCtb;
    private readonly bool _hasLime;
    private readonly bool _hasUv;
    private readonly bool _hasWhite;
    private readonly Dictionary<ChannelType, double> _resultBuffer;

    /// <summary>
    /// Initializes a new instance of the <see cref="SmartColorMixer"/> class.
    /// </summary>
    /// <param name="availableLeds">The available LED primaries.</param>
    public SmartColorMixer(IEnumerable<LedPrimary> availableLeds)
    {
        _leds = availableLeds.ToArray();
        // Fewer than three primaries cannot span a colour, so construction fails early.
        if (_leds.Length < 3)
        {
            throw new ArgumentException("At least 3 LED primaries are required", nameof(availableLeds));
        }

        // CMY is chosen only when cyan, magenta and yellow are present and no red, green or blue
        // is.
        _hasCmy = DetectCmy(_leds);
        _hasWhite = _leds.Any(l => l.ChannelType == ChannelType.White);
        _hasAmber = _leds.Any(l => l.ChannelType == ChannelType.Amber);
        _hasLime = _leds.Any(l => l.ChannelType == ChannelType.Lime);
        _hasUv = _leds.Any(l => l.ChannelType == ChannelType.Uv);
        _hasCto = _leds.Any(l => l.ChannelType == ChannelType.Cto);
        _hasCtb = _leds.Any(l => l.ChannelType == ChannelType.Ctb);

        // Pre-allocate reusable result buffers to eliminate garbage collector pressure on render paths
        _resultBuffer = new Dictionary<ChannelType, double>(_leds.Length);
        _cmyResultBuffer = new Dictionary<ChannelType, double>(_leds.Length);
        foreach (var led in _leds)
        {
            // Every channel has a key from the start, so later writes never grow the dictionary.
            _resultBuffer[led.ChannelType] = 0.0;
            _cmyResultBuffer[led.ChannelType] = 0.0;
        }
    }

    /// <summary>
    /// Converts the specified normalized RGB color into LED channel values.
    /// </summary>
    /// <param name="r">The red component of the color, in the range from <c>0.0</c> to <c>1.0</c>.</param>
    /// <param name="g">The green component of the color, in the range from <c>0.0</c> to <c>1.0</c>.</param>
    /// <param name="b">The blue component of the color, in the range from <c>0.0</c> to <c>1.0</c>.</param>
    /// <param name="mode">The color mixing mode.
    /// <para><see cref="ColorMixMode.Pure"/>: Amber, lime and UV follow the common (white) component
    /// of the normalized color.</para>
    /// <para><see cref="ColorMixMode.MaxCri"/>: Amber and lime follow their hue-based contribution
    /// and UV is driven at its full share.</para></param>
    /// <returns>An <see cref="IReadOnlyDictionary{TKey, TValue}"/> of <see cref="ChannelType"/> to intensity values.</returns>
    public IReadOnlyDictionary<ChannelType, double> CalculateMix(double r, double g, double b, ColorMixMode mode = ColorMixMode.MaxCri)
    {
        // Dedicated allocation-free CMY path
        if (_hasCmy)
        {
            // The returned dictionary is the shared buffer, overwritten by the next call; callers
            // must copy it to keep it.
            return ComputeCmyMix(r, g, b);
        }

        // Reset reusable buffer to avoid per-invocation GC allocation
        var result = _resultBuffer;
        foreach (var led in _leds)
        {
            result[led.ChannelType] = 0.0;
        }

        // Full black — all channels zero (already reset above)
        if (r <= 0 && g <= 0 && b <= 0)
        {
            return result;
        }

        // Normalize to maximum component (hue preservation across all channels)
        var maxComponent = Math.Max(r, Math.Max(g, b));
        // Scales so the largest component is 1; (0.5, 0.25, 0) becomes (1, 0.5, 0), so intensity
        // is not kept, only hue.
        var normR = r / maxComponent;
        var normG = g / maxComponent;
        var normB = b / maxComponent;

        // The smallest normalized component is the shared white part; for (1, 0.5, 0) it is 0.
        var minComponent = Math.Min(normR, Math.Min(normG, normB));
        var residual = 1.0 - minComponent;

        // These keys are written even when the fixture has no such primary, so an RGB-less set
        // gains extra keys.
        result[ChannelType.Red] = normR;
        result[ChannelType.Green] = normG;
        result[ChannelType.Blue] = normB;

        if (_hasWhite)
        {
            result[ChannelType.White] = minComponent;
        }

        // In Pure mode this equals minComponent, the white share; otherwise extended channels
        // start at full.
        var limeExtendedValue = mode == ColorMixMode.Pure ? 1.0 - residual : 1.0;

        if (_hasAmber)
        {
            var amberWow = ComputeAmberContribution(normR, normG, normB);
            result[ChannelType.Amber] = mode == ColorMixMode.Pure ? limeExtendedValue : amberWow;
        }

        if (_hasLime)
        {
            var limeWow = ComputeLimeContribution(normR, normG, normB);
            result[ChannelType.Lime] = mode == ColorMixMode.Pure ? limeExtendedValue : limeWow;
        }

        if (_hasUv)
        {
            // UV always gets 0.8 of the extended value; in MaxCri that is 0.8 regardless of hue.
            result[ChannelType.Uv] = limeExtendedValue * UvContributionFactor;
        }

        // Clamp all channels to safe 0.0 - 1.0 range
        foreach (var led in _leds)
        {
            result[led.ChannelType] = Math.Clamp(result[led.ChannelType], 0.0, 1.0);
        }

        return result;
    }

    private static double ComputeAmberContribution(double r, double g, double b)
    {
        var minComponent = Math.Min(r, Math.Min(g, b));
        // Near-white colours, with minimum above 0.7, drive amber fully instead of using the
        // Gaussian.
        if (1.0 - minComponent < 0.3)
        {
            return 1.0;
        }

        // Gaussian centred on normalized (1, 0.5, 0); the divisors are 2σ² with σ² of 0.16, 0.09
        // and 0.04.
        var amberR = r - 1.0;
        var amberG = g - 0.5;
        return Math.Exp(
            -(amberR * amberR / 0.32000000000000006 + amberG * amberG / 0.18 + b * b / 0.08000000000000002));
    }

    /// <summary>
    /// Same shape as amber, but centred on (0.5, 1, 0), the green-yellow of lime.
    /// </summary>
    private static double ComputeLimeContribution(double r, double g, double b)
    {
        var minComponent = Math.Min(r, Math.Min(g, b));
        if (1.0 - minComponent < 0.3)
        {
            return 1.0;
        }

        var limeR = r - 0.5;
        var limeG = g - 1.0;
        return Math.Exp(
            -(limeR * limeR / 0.18 + limeG * limeG / 0.32000000000000006 + b * b / 0.08000000000000002));
    }

    /// <summary>
    /// Computes CMY band intensities directly from RGB values, bypassing the RGB-to-XYZ chromaticity round-trip.
    /// </summary>
    private IReadOnlyDictionary<ChannelType, double> ComputeCmyMix(double r, double g, double b)
    {
        // Inputs are not clamped or normalized here, unlike the RGB path.
        var (cyan, magenta, yellow) = CieColorConverter.RgbToCmy(r, g, b);

        // Reuse the pre-allocated CMY result buffer to achieve an allocation-free render loop
        var result = _cmyResultBuffer;
        foreach (var led in _leds)
        {
            result[led.ChannelType] = led.ChannelType switch
            {
                ChannelType.Cyan => cyan,
                ChannelType.Magenta => magenta,
                ChannelType.Yellow => yellow,
                _ => 0.0
            };
        }

        return result;
    }

    /// <summary>Detects whether the LED set forms a basic CMY configuration (exactly Cyan+Magenta+Yellow, no Red/Green/Blue).</summary>
    private static bool DetectCmy(LedPrimary[] leds)
    {
        // A HashSet tolerates duplicate primaries in the input.
        var channels = leds.Select(l => l.ChannelType).ToHashSet();
        return channels.Contains(ChannelType.Cyan) &&
               channels.Contains(ChannelType.Magenta) &&
               channels.Contains(ChannelType.Yellow) &&
               !channels.Contains(ChannelType.Red) &&
               !channels.Contains(ChannelType.Green) &&
               !channels.Contains(ChannelType.Blue);
    }
}
