using System;
using System.Runtime.CompilerServices;
using System.Threading;

using RALBENOR.Merge.Security;
using RALBENOR.Merge.Service;

namespace RALBENOR.Merge.Contributors;

/// <summary>
/// Contributor for MIDI Input source.
/// Reads MIDI fader values and contributes to merge engine.
/// </summary>
public sealed class MidiContributor : IContributor
{
    private readonly IMidiDataSource dataSource;
    private readonly int sourceInstance;
    private Contribution[] contributionBuffer = new Contribution[InitialBufferSize];
    /// <summary>
    /// Counts Contribute calls that get past the early return, whether or not anything was written;
    /// it drives the every-third-call check.
    /// </summary>
    private long midWriteCount;
    private const int InitialBufferSize = 64;

    public MidiContributor(IMidiDataSource dataSource, int instanceId = 0)
    {
        this.dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
        sourceInstance = instanceId;
    }

    public SourceType SourceType => SourceType.MIDI;
    public int SourceInstance => sourceInstance;

    /// <summary>
    /// Needs both faders and active input; Contribute itself tests only HasActiveMidiFaders.
    /// </summary>
    public bool IsActive => dataSource.HasActiveMidiFaders && dataSource.IsMidiInputActive;
    public int DefaultPriority => 244;
    public int EffectivePriority => DefaultPriority;

    /// <summary>
    /// -1 means no override has been set, and the HTP blend mode is reported.
    /// </summary>
    private volatile int _effectiveBlendMode = -1;
    public BlendMode EffectiveBlendMode => (BlendMode)(_effectiveBlendMode < 0 ? (int)BlendMode.HTP : _effectiveBlendMode);
    public void SetEffectiveBlendMode(int blendMode) => _effectiveBlendMode = blendMode;

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public void Contribute(IMergeEngine engine, long timestamp)
    {
        // With no MIDI faders the method returns before the counter, so those calls never reach
        // the self-check.
        if (!dataSource.HasActiveMidiFaders) return;
        int written = 0;
        var faders = dataSource.GetMidiFaders();

        foreach (var fader in faders)
        {
            // A fader with no received value is left out, not sent as 0.
            if (!fader.HasMidiValue)
                continue;

            // The bounds are bytes and are widened to double for MidiValueMath.Calculate.
            byte dmxValue = CalculateOutputValue(fader);

            // DmxAddress is pre-calculated as (universe * 512) + channel
            int universe = fader.DmxAddress / ProgramFadeChannelPlan.ChannelsPerUniverse;
            // Example: address 513 gives universe 1, channel 1.
            int channel = fader.DmxAddress % ProgramFadeChannelPlan.ChannelsPerUniverse;

            EnsureBuffer(written + 1);

            contributionBuffer[written++] = new Contribution(
                universe, channel, dmxValue, EffectivePriority, EffectiveBlendMode, timestamp, SourceType.MIDI, sourceInstance);
        }

        // Faders are sent as one batch per tick rather than one call each.
        if (written > 0)
            engine.ContributeBatch(contributionBuffer.AsSpan(0, written));

        // Periodic self-check (every 3rd call): when MIDI is not expected to be usable but
        // contributions were written, poison the store.
        if ((Interlocked.Increment(ref midWriteCount) % 3) != 0) return;
        RALBENOR.Merge.Security.ISecurityContext sec = dataSource.Security;
        // Poisons only when the context expects MIDI to be unusable yet values were written this
        // tick; with no context set this is skipped.
        if (sec != null && sec.ExpectedCanUseMidi == 0 && written > 0)
            sec.PoisonStore.Poison(PoisonSource.MidiContributor);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte CalculateOutputValue(MidiFaderSnapshot snapshot)
    {
        return MidiValueMath.Calculate(snapshot.MidiValue, snapshot.LowerBound, snapshot.UpperBound, snapshot.Minimum, snapshot.Maximum, snapshot.Inverted);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureBuffer(int required)
    {
        if (contributionBuffer == null || contributionBuffer.Length < required)
            Array.Resize(ref contributionBuffer, Math.Max(required, (contributionBuffer?.Length ?? InitialBufferSize) * 2));
    }
}

/// <summary>
/// Shared MIDI fader value math: scales raw 7-bit MIDI (0-127) to 8-bit output via linear interpolation.
/// </summary>
public static class MidiValueMath
{
    /// <summary>Scale 7-bit MIDI (0-127) to 8-bit DMX (0-255) using linear proportion.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte Scale(byte midiValue)
    {
        // This clamp keeps inputs above 127 at 255 rather than overflowing the byte cast.
        if (midiValue >= 127)
            return 255;
        // Adding 63 rounds to the nearest value; for example 64 gives (16320 + 63) / 127 = 129.
        return (byte)((midiValue * 255 + 63) / 127);
    }

    /// <summary>
    /// Scaled full-range value [0,255] -> output byte, applying inversion, scaling, and clamping.
    /// Per-fader ranges use 'minimum' and 'maximum' as clamp limits.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte Calculate(byte scaledMidiValue, double lowerBound, double upperBound, double minimum, double maximum, bool inverted)
    {
        // The input is the 8-bit value from Scale, not a 7-bit MIDI value.
        double normMidi = scaledMidiValue / 255.0;
        double range = upperBound - lowerBound;
        // Example: input 51 with bounds 20..80 gives 20 + 0.2 * 60 = 32.
        double interpolated = lowerBound + normMidi * range;
        // When inverted the value is mirrored against maximum; for example maximum 100 and 30
        // gives 70, then it is clamped to minimum..maximum.
        double outputPercent = Math.Clamp(inverted ? (maximum - interpolated) : interpolated, minimum, maximum);
        // Clamped to 0..255 and truncated, so 49.9 becomes 49.
        byte dmxValue = (byte)Math.Clamp(outputPercent, 0.0, 255.0);

        return dmxValue;
    }
}
