/*
 * Supplies periodic waveform functions taking a phase and a modifier, chosen by an OscillationFunc
 * value. Get throws for any value it does not map. Sine, Triangle and the ramps span -1 to 1 over
 * a phase of 0 to 1. The modifier sets the switch point for Square and the peak position for
 * Triangle, and it bends the curve through Bend3 for Sine and the ramps. Off returns a constant 1.
 */
using System;
using RALBENOR.Data.Models;

namespace RALBENOR.ViewModels.Show
{
    public static class FuncGenerator
    {
        private static double Sine(double phase, double mod)
        {
            // Start at bottom and modulate symmetrical on mod
            var sineval = phase - 0.25;
            if (sineval > 1) sineval--;
            // After the quarter-cycle shift, phase 0.5 gives sin(π/2) = 1 before bending, so the
            // peak sits mid-cycle.
            return Bend3(Math.Sin(2 * Math.PI * sineval), mod);
        }

        private static double Square(double phase, double mod)
        {
            // The output is high until phase reaches mod. For example, mod 0.25 gives 1 for the
            // first quarter and -1 for the rest.
            return phase < mod ? 1.0 : -1.0;
        }

        private static double Triangle(double phase, double skew)
        {
            // A negative phase folds to the absolute value of its remainder, so -0.25 becomes
            // 0.25.
            phase = Math.Abs(phase % 1);
            // With skew 0 the rising branch would compute 0 times infinity (NaN) at phase 0, so
            // that point returns the peak directly.
            if (skew == 0 && phase == 0) return 1;
            // Rises from -1 at phase 0 to 1 at phase = skew, then falls back towards -1 as phase
            // nears 1. For example, skew 0.5 and phase 0.25 gives 0.
            return phase <= skew ? -(-2 / skew * phase + 1) : 1 - 2 / (1 - skew) * (phase - skew);
        }

        private static double RampDown(double phase, double mod) => Bend3(1 - 2 * phase, mod);

        private static double RampUp(double phase, double mod) => Bend3(-1 + 2 * phase, mod);

        private static double Off(double phase, double mod) => 1.0;

        public static Func<double, double, double> Get(OscillationFunc oscillation) => oscillation switch
        {
            OscillationFunc.Off => Off,
            OscillationFunc.Sine => Sine,
            OscillationFunc.Square => Square,
            OscillationFunc.Triangle => Triangle,
            OscillationFunc.RampDn => RampDown,
            OscillationFunc.RampUp => RampUp,
            _ => throw new ArgumentOutOfRangeException(nameof(oscillation)),
        };

        /// <summary>
        /// Applies x - d·x² + d twice, where d = deform - 0.5. Deform 0.5 leaves x unchanged, and
        /// -1 and 1 map to themselves for any deform. For example, deform 1 takes x = 0 to 0.5 and
        /// then to 0.875, pushing mid values upwards.
        /// </summary>
        public static double Bend3(double x, double deform)
        {
            deform -= 0.5;
            x = x - deform * x * x + deform;
            x = x - deform * x * x + deform;
            return x;
        }
    }
}
