namespace RALBENOR.Merge.Contributors;

using System;
using System.Runtime.CompilerServices;
using RALBENOR.Merge;

/// <summary>
/// Managed-side envelope follower for audio-driven automation.
/// State keyed by fader ID — lives on the managed side (no native pressure).
///
/// Formula: value += (target - value) * min(elapsed / timeConstant, 1)
/// </summary>
public static class AudioEnvelope
{
    /// <summary>Input levels below this threshold are treated as silence.</summary>
    public const double ActiveThreshold = 0.01;

    /// <summary>
    /// Updates the envelope state for a given trigger with raw audio input and returns the smoothed value.
    /// </summary>
    /// <param name="env">Reference to the per-fader envelope state. Mutated to hold the new smoothed value and timestamp.</param>
    /// <param name="audioInput">Raw audio input level (0.0–1.0).</param>
    /// <param name="attack">Attack time. 0 = instantaneous.</param>
    /// <param name="release">Release time. 0 = instantaneous.</param>
    /// <param name="timestamp">Timestamp for this update.</param>
    /// <returns>Updated envelope value in the range [0.0, 1.0].</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Update(ref AudioEnvelopeState env, double audioInput, int attack,
                                int release, long timestamp)
    {
        // A timestamp that goes backwards is clamped to zero elapsed, so alpha is never negative
        // and the value never moves away from the target.
        long elapsed = timestamp - env.LastTimestamp;
        if (elapsed < 0) elapsed = 0;

        // Inputs below ActiveThreshold (0.01) become silence, so low noise releases the envelope
        // down to 0.
        double target = audioInput >= 0.01 ? audioInput : 0.0;

        if (target > env.Value)
        {
            // Attack phase — input rose above current value
            if (attack == 0)
            {
                env.Value = target; // Instantaneous
            }
            else
            {
                // Exponential convergence: alpha = min(elapsed / attack, 1.0)
                double alpha = Math.Min((double)elapsed / attack, 1.0);
                // Example: with attack 100, elapsed 50, value 0.2 and target 0.6, alpha is 0.5 and
                // the new value is 0.4.
                env.Value += (target - env.Value) * alpha;
            }
        }
        else
        {
            // Release phase — input fell below or equal to current value
            if (release == 0)
            {
                env.Value = target; // Instantaneous
            }
            else
            {
                // Equal input goes through the release branch, which leaves the value unchanged
                // whatever alpha is.
                double alpha = Math.Min((double)elapsed / release, 1.0);
                env.Value += (target - env.Value) * alpha;
            }
        }

        // Clamp the envelope value to 0–1.
        env.Value = Math.Clamp(env.Value, 0.0, 1.0);
        // The timestamp is updated on every call, so elapsed time always measures from the
        // previous frame.
        env.LastTimestamp = timestamp;
        return env.Value;
    }

    /// <summary>
    /// Converts envelope value (0–1) to DMX 0–255 per fader settings.
    /// </summary>
    /// <param name="envelopeValue">Envelope follower output (0.0–1.0).</param>
    /// <param name="soundLevel">Sound level in percent (scales by ×0.01).</param>
    /// <param name="inverted">If true, output is inverted (channel blacks out instead of full).</param>
    /// <param name="maximum">Maximum DMX level for this fader (typically 255.0).</param>
    /// <returns>DMX value clamped to 0–255.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte ToDmx(double envelopeValue, int soundLevel, bool inverted, double maximum)
    {
        // Example: envelope 0.5 at sound level 80 gives 0.5 × 0.8 × 255 = 102.
        double scaled = envelopeValue * (soundLevel * 0.01) * 255.0;
        // Inverted output subtracts from Maximum. With Maximum 255 and scaled 102 the result is
        // 153. The cast truncates, so 102.9 becomes 102.
        return (byte)Math.Clamp(inverted ? maximum - scaled : scaled, 0.0, 255.0);
    }
}
