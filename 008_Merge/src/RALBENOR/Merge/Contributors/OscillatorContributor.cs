using System;
using System.Runtime.CompilerServices;

using RALBENOR.Merge.Security;
using RALBENOR.Merge.Service;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Contributor for Oscillators — waveform generators that modulate DMX output
/// relative to each fader's base value.
///
/// Advances the transport each tick, computes the phase per oscillator and
/// the output value per fader, advancing the chase offset between faders.
/// </summary>
public sealed class OscillatorContributor : AlwaysReadyContributorBase
{
    /// <summary>
    /// The data source must advance its transport before oscillators are read each tick.
    /// </summary>
    private readonly IOscillatorDataSource dataSource;
    private readonly int sourceInstance;
    private Contribution[] contributionBuffer = new Contribution[InitialBufferSize];
    private const int InitialBufferSize = 64;

    public OscillatorContributor(IOscillatorDataSource dataSource, int instanceId = 0)
    {
        this.dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        sourceInstance = instanceId;
    }

    public override SourceType SourceType => SourceType.Oscillator;
    public override int SourceInstance => sourceInstance;
    /// <summary>
    /// Always active; Contribute itself returns early when no oscillators are configured.
    /// </summary>
    public override bool IsActive => true;
    /// <summary>
    /// Priority 3 is the lowest of these contributors, so almost any other source wins under
    /// priority merging.
    /// </summary>
    public override int DefaultPriority => 3;

    protected override void OnTransitionBeginCore() { dataSource.OnTransitionBegin(); }
    protected override void OnTransitionEndCore() { dataSource.OnTransitionEnd(); }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public override void Contribute(IMergeEngine engine, long timestamp)
    {
        // Advance transport before reading phase values.
        dataSource.AdvanceTransport(timestamp);

        // The transport still advances when there are no oscillators, so the PPQ position keeps
        // moving.
        if (!dataSource.HasActiveOscillators) return;

        // Read once per tick so every oscillator shares the same transport position.
        double ppqPosition = dataSource.CurrentPpqPosition;

        foreach (var osc in dataSource.GetOscillators())
        {
            // Stopped or Off oscillators write nothing, which leaves their channels to other
            // sources.
            if (!osc.IsRunning || osc.Func == OscillatorFunc.Off) continue;

            // Compute base phase for this oscillator
            double basePhase = OscillatorMath.ComputePhase(
                ppqPosition, osc.Speed, osc.PhaseNormalized);

            // Process each fader with chase offset
            double chaseOffset = basePhase;
            // Reset for each oscillator: the buffer is reused and sent once per oscillator, not
            // once per tick.
            int written = 0;

            foreach (var fader in osc.Faders)
            {
                // A null result means this fader produces no output, and it is skipped.
                var outputOpt = OscillatorMath.FaderDmxValue(
                    chaseOffset, osc.ShapeNormalized, osc.Amount,
                    fader.BaseValue, fader.Inverted, osc.Func);

                // The chase advances only for faders that produced output, so a skipped fader does
                // not take a phase step.
                if (outputOpt is byte outputValue)
                {
                    // DmxAddress is pre-calculated as (universe * 512) + channel
                    int universe = fader.DmxAddress / ProgramFadeChannelPlan.ChannelsPerUniverse;
                    // Example: address 1024 gives universe 2, channel 0.
                    int channel = fader.DmxAddress % ProgramFadeChannelPlan.ChannelsPerUniverse;

                    EnsureBuffer(written + 1);
                    contributionBuffer[written++] = new Contribution(
                        universe, channel, outputValue, EffectivePriority, EffectiveBlendMode,
                        timestamp, SourceType.Oscillator, sourceInstance);

                    chaseOffset = OscillatorMath.AdvanceChase(chaseOffset, osc.ChaseNormalized);
                }
            }

            // Sending is done inside the oscillator loop because the next oscillator overwrites
            // the buffer from index 0.
            if (written > 0)
                engine.ContributeBatch(contributionBuffer.AsSpan(0, written));
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureBuffer(int required)
    {
        // Grows by doubling from 64, or straight to 'required' if that is larger.
        if (contributionBuffer == null || contributionBuffer.Length < required)
            Array.Resize(ref contributionBuffer, Math.Max(required, (contributionBuffer?.Length ?? InitialBufferSize) * 2));
    }
}

/// <summary>
/// Oscillator waveform shape implementations.
/// All functions take a normalized phase and shape parameter,
/// returning an output in [-1, 1].
/// </summary>
public static class OscillatorWaveforms
{
    /// <summary>
    /// Get the waveform function for a given oscillator function.
    /// Function takes (phase, shape) returning value [-1, 1].
    /// </summary>
    public static Func<double, double, double> Get(OscillatorFunc func) => func switch
    {
        OscillatorFunc.Sine => Sine,
        OscillatorFunc.Square => Square,
        OscillatorFunc.Triangle => Triangle,
        OscillatorFunc.RampUp => RampUp,
        OscillatorFunc.RampDn => RampDn,
        OscillatorFunc.Off => Off,
        _ => Off,
    };

    /// <summary>
    /// Sine wave with adjustable shape via power warping.
    /// </summary>
    private static double Sine(double x, double f)
    {
        // Shifting by a quarter cycle makes phase 0 give sin(-pi/2) = -1, so the wave starts at
        // its low point.
        var xMod = x - 0.25;
        if (xMod > 1.0) xMod -= 1.0;
        return Warp(Math.Sin(2 * Math.PI * xMod), f);
    }

    /// <summary>Square wave with adjustable duty cycle.</summary>
    private static double Square(double x, double f)
    {
        // f is the duty cycle: with f = 0.25, the output is 1 for the first quarter of the cycle
        // and -1 for the rest.
        return x < f ? 1.0 : -1.0;
    }

    /// <summary>Triangle wave with asymmetric skew.</summary>
    private static double Triangle(double x, double skew)
    {
        // Phase is wrapped into 0..1, and negative phases are folded by Abs.
        x = Math.Abs(x % 1.0);
        // Skew 0 would divide by zero on the rising branch at x = 0, so that case returns the peak
        // directly.
        if (skew == 0 && x == 0) return 1.0;
        // Rising edge from -1 at x = 0 to 1 at x = skew; with skew 0.5, x = 0.25 gives 0.
        if (x <= skew) return -(-2.0 / skew * x + 1.0);
        // Falling edge from 1 at skew to -1 at x = 1; with skew 0.5, x = 0.75 gives 0.
        return 1.0 - 2 / (1 - skew) * (x - skew);
    }

    /// <summary>Rising ramp with power warp.</summary>
    private static double RampUp(double x, double f)
    {
        return Warp(-1.0 + 2.0 * x, f);
    }

    /// <summary>Falling ramp with power warp.</summary>
    private static double RampDn(double x, double f)
    {
        return Warp(1.0 - 2.0 * x, f);
    }

    /// <summary>Off — always returns 1.0.</summary>
    private static double Off(double x, double f)
    {
        // Get maps unknown functions here, giving a constant full output.
        return 1.0;
    }

    /// <summary>
    /// Power warp function. Applies x - p*x^2 + p twice, where p = f - 0.5.
    /// </summary>
    private static double Warp(double x, double f)
    {
        // With f = 0.5 the offset p is 0 and the warp changes nothing.
        f -= 0.5;
        // The endpoints -1 and 1 are fixed points for any p; with f = 1, x = 0 becomes 0.5, then
        // 0.875 after the second pass.
        x = x - f * x * x + f;
        x = x - f * x * x + f;
        return x;
    }
}
