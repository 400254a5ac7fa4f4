using System;
using System.Runtime.CompilerServices;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Static helpers for the per-frame oscillator math. Everything is
/// `[MethodImpl(AggressiveInlining)]` and operates on unboxed double values to avoid
/// allocation pressure in the hot path.
/// </summary>
public static class OscillatorMath
{
    /// <summary>
    /// Computes the new absolute phase from the current host PPQ position.
    /// PPQ → normalised phase uses the speed denominator (in PPQ beats per cycle);
    /// the optional <paramref name="phaseNormalized"/> offsets the result so a
    /// fader can be in counter-phase with another (e.g. L/R offset, 0.5).
    /// </summary>
    /// <remarks>
    /// Speed = 0 falls back to 1 (one cycle per beat) so the formula never divides by zero.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ComputePhase(double ppqPos, double speed, double phaseNormalized)
    {
        // A speed of exactly zero is replaced by 1.0, so the modulo and division below never see a
        // zero denominator.
        double denominator = speed == 0 ? 1.0 : speed;
        // The remainder of a negative ppqPos stays negative, so the phase can fall below zero here
        // and is not wrapped up afterwards.
        double phase       = ppqPos % denominator;
        phase /= denominator;
        phase += phaseNormalized;
        // Only one wrap is applied, and the test is strictly greater than 1.0. A phase of exactly
        // 1.0 stays 1.0, and an offset larger than 1.0 can leave the phase above 1.0.
        if (phase > 1.0) phase -= 1.0;
        return phase;
    }

    /// <summary>
    /// Advances the per-fader Chase phase by one tick. The chase parameter is
    /// already normalised, so the helper just wraps.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double AdvanceChase(double phase, double chaseNormalized)
    {
        // A zero step returns the phase as it came in, without any wrapping.
        if (chaseNormalized == 0.0) return phase;
        phase += chaseNormalized;
        // A single wrap in either direction is only enough while the step magnitude is at most
        // 1.0. Example: 0.9 plus 0.3 gives 1.2, which wraps to 0.2.
        return phase > 1.0 ? phase - 1.0
             : phase < 0.0 ? phase + 1.0
             : phase;
    }

    /// <summary>
    /// Computes the DMX value for a fader at the current phase, applying amplitude,
    /// invert and the bounds. Returns null on NaN (caller should skip
    /// the fader silently, NOT clear its slot — the next frame may produce a finite
    /// value).
    /// </summary>
    /// <remarks>
    /// The effective amplitude is `min(amount, distance to the nearer boundary)`.
    /// A base value sitting on either boundary is recentred before the wave is applied.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte? FaderDmxValue(
        double     phase,
        double     shapeNormalized,
        double     amount,
        double     baseValue,
        bool       inverted,
        OscillatorFunc func)
    {
        var fn              = OscillatorWaveforms.Get(func);
        // A base within 0.5 of 0 or of 255 counts as being on a boundary. It is moved to 127 so
        // that the wave has room to swing.
        bool   atBoundary   = Math.Abs(baseValue) < 0.5 || Math.Abs(baseValue - 255) < 0.5;
        double effectiveBase = atBoundary ? 127.0 : baseValue;
        double maxAmp        = atBoundary ? 127.0
                             : baseValue <= 127.0 ? baseValue : 255.0 - baseValue;
        double effectiveAmp = Math.Min(maxAmp, amount);

        // Both raw values are computed on every call. The waveform is evaluated twice, once for
        // each.
        double rawInverted = 255.0 - effectiveBase + effectiveAmp * fn(phase, shapeNormalized);
        double raw         = effectiveBase        + effectiveAmp * fn(phase, shapeNormalized);
        double v           = inverted ? rawInverted : raw;
        // Skip the NaN check and the cast would turn NaN into a real byte value.
        if (double.IsNaN(v)) return null;
        // Values are truncated toward zero before the cast. The 0..255 clamp keeps them within
        // byte range.
        return (byte)Math.Clamp(v, 0.0, 255.0);
    }
}
