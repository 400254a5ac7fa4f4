/*
 * Checks the audio clock against a scripted beat detector, and checks the wheel tile's select
 * command. FakeDetector's readings are set by hand between samples, and FakeAudio hands that
 * detector to AudioClockSource through the factory. Each TryGetSample therefore sees exactly the
 * tempo, confidence and frame count the test chose just before it.
 */
using System;
using System.Collections.Generic;
using RALBENOR.Audio;
using RALBENOR.Merge.AudioClock;
using RALBENOR.ViewModels.Controls.FaderAttributes;
using Xunit;

namespace RALBENOR.Tests;

public class AudioClockAndWheelTileTests
{
    /// <summary>
    /// Only the beat phase, tempo, confidence and frame count vary; the band and trigger readings
    /// stay at zero.
    /// </summary>
    private sealed class FakeDetector : IBeatDetectorOutput
    {
        public double BeatPhase { get; set; }
        public double TempoBpm { get; set; }
        public double Confidence { get; set; }
        public long FramesProcessed { get; set; }
        public int DominantBandIndex => 0;
        public double DominantBandFreqLow => 0;
        public double DominantBandFreqHigh => 0;
        public double TriggerFreqLow => 0;
        public double TriggerFreqHigh => 0;
        public double TriggerConvergence => 0;
        public void GetOnsetStrengths(Span<double> output) { }
    }

    private sealed class FakeAudio(IBeatDetectorOutput? detector) : IAudioLevelSource
    {
        public double AudioSub => 0;
        public double AudioLow => 0;
        public double AudioMid => 0;
        public double AudioHi => 0;
        public bool IsActive => true;
        public double GetTriggerLevel(int triggerIndex) => 0;
        public ReadOnlyMemory<float>? GetSpectrumSnapshot() => null;
        public IBeatDetectorOutput BeatDetection => detector!;
    }

    [Fact]
    public void AudioClock_locks_on_confident_tempo_then_freewheels_on_the_last_good_tempo()
    {
        var detector = new FakeDetector { TempoBpm = 128, Confidence = 0.9, BeatPhase = 0.25, FramesProcessed = 1 };
        var clock = new AudioClockSource(() => new FakeAudio(detector));
        var states = new List<AudioClockLockState>();
        clock.LockStateChanged += (_, s) => states.Add(s);

        Assert.True(clock.TryGetSample(out var locked));
        Assert.True(locked.Engaged);
        Assert.Equal(128, locked.Bpm);
        Assert.Equal(AudioClockLockState.Locked, clock.LockState);

        // Each new reading advances FramesProcessed, and this one drops confidence to 0.1 and
        // offers a different tempo of 90.
        detector.FramesProcessed = 2;
        detector.Confidence = 0.1;
        detector.TempoBpm = 90;
        clock.TryGetSample(out var held);
        Assert.Equal(AudioClockLockState.Freewheeling, clock.LockState);
        Assert.True(held.Engaged);
        // While freewheeling, the clock keeps the last confident tempo of 128, ignores the
        // low-confidence 90 and stops correcting phase.
        Assert.Equal(128, held.Bpm);
        Assert.False(held.CorrectPhase);
        // The event fires once per state change, in order.
        Assert.Equal(new[] { AudioClockLockState.Locked, AudioClockLockState.Freewheeling }, states);
    }

    [Fact]
    public void AudioClock_rules_out_of_range_tempo_disabled_clock_and_realign()
    {
        var detector = new FakeDetector { TempoBpm = 240, Confidence = 0.95, FramesProcessed = 1 };
        var enabled = true;
        var clock = new AudioClockSource(() => new FakeAudio(detector), () => enabled);

        // 240 BPM is refused even at confidence 0.95, so the clock stays Searching and is not
        // engaged.
        clock.TryGetSample(out var tooFast);
        Assert.False(tooFast.Engaged);
        Assert.Equal(AudioClockLockState.Searching, clock.LockState);

        detector.TempoBpm = 120;
        detector.FramesProcessed = 2;
        clock.TryGetSample(out _);
        Assert.Equal(AudioClockLockState.Locked, clock.LockState);

        // Disabling the clock disengages it and returns it to Searching, yet a realign requested
        // before the sample is still reported.
        enabled = false;
        clock.RequestRealign();
        clock.TryGetSample(out var off);
        Assert.False(off.Engaged);
        Assert.True(off.RealignRequested);
        Assert.Equal(AudioClockLockState.Searching, clock.LockState);
        Assert.Throws<ArgumentNullException>(() => new AudioClockSource(null!));
    }

    [Fact]
    public void WheelTile_select_command_hands_the_tile_to_the_wheel()
    {
        WheelTileViewModel? picked = null;
        // The callback takes the wheel's part: it records the tile it is handed and marks that
        // tile selected.
        var tile = new WheelTileViewModel("Gobo 3", 3, 42, t => { picked = t; t.IsSelected = true; });

        tile.SelectCommand.Execute(null);

        Assert.Same(tile, picked);
        Assert.True(tile.IsSelected);
    }
}
