/*
 * Drives UnifiedMergeEngine through whole frames and asserts the merged DMX levels and the source
 * each channel ends with. Small private data sources hand fixed snapshots to the real
 * contributors, and RunFrame feeds those contributors to one engine in the order a frame runs:
 * BeginFrame, contributions, EndFrame, then GetSnapshot. Some tests skip the contributors and call
 * Contribute, ContributeBatch and ContributeFallbackBatch directly between BeginFrame and
 * EndFrame. A few tests reuse one engine across frames to show that locks and LED values do not
 * outlive their frame. The MIDI contributor gets a recording poison store so the test can count
 * frames until it latches.
 */
using RALBENOR.Merge;
using RALBENOR.Merge.Contributors;
using RALBENOR.Merge.Security;
using Xunit;

namespace RALBENOR.Tests.Merge;

public class MergeEngineTests
{
    /// <summary>
    /// Fader base source that returns the array it was built with; it reports faders only when that
    /// array is non-empty, and the transition hooks do nothing.
    /// </summary>
    private sealed class Faders(params FaderSnapshot[] faders) : IFaderBaseDataSource
    {
        public bool HasFaders => faders.Length > 0;
        public ReadOnlyMemory<FaderSnapshot> GetFaders() => faders;
        public void OnTransitionBegin() { }
        public void OnTransitionEnd() { }
    }

    /// <summary>
    /// Same pattern for programmer values: HasProgrammerFaders is false for an empty array.
    /// </summary>
    private sealed class Programmer(params ProgrammerSnapshot[] faders) : IProgrammerDataSource
    {
        public bool HasProgrammerFaders => faders.Length > 0;
        public ReadOnlyMemory<ProgrammerSnapshot> GetProgrammerFaders() => faders;
        public void OnTransitionBegin() { }
        public void OnTransitionEnd() { }
    }

    /// <summary>
    /// Only HasActiveLedMapping is settable, and the LED test flips it between frames; the other
    /// flags are fixed at true.
    /// </summary>
    private sealed class Leds(params LedChannelOutput[] outputs) : ILedMappingDataSource
    {
        public bool HasLedMappingEngine => true;
        public bool HasActiveLedMapping { get; set; } = true;
        public bool HasLedMappingConfigured => true;
        public ReadOnlyMemory<LedChannelOutput> GetLedContributions() => outputs;
        public void ClearHeldState() { }
        public void OnTransitionBegin() { }
        public void OnTransitionEnd() { }
    }

    /// <summary>
    /// Security returns the context as given, so tests that pass null get null back; only the
    /// poison test supplies a context.
    /// </summary>
    private sealed class Midi(ISecurityContext? security, params MidiFaderSnapshot[] faders) : IMidiDataSource
    {
        public bool HasActiveMidiFaders => faders.Length > 0;
        public bool IsMidiInputActive => true;
        public IEnumerable<MidiFaderSnapshot> GetMidiFaders() => faders;
        public ISecurityContext Security => security!;
        public void OnTransitionBegin() { }
        public void OnTransitionEnd() { }
    }

    private sealed class Oscillators(params OscillatorSnapshot[] oscillators) : IOscillatorDataSource
    {
        /// <summary>
        /// Transport position is fixed at half a cycle and AdvanceTransport ignores its timestamp,
        /// so every frame sees the same oscillator phase.
        /// </summary>
        public double CurrentPpqPosition => 0.5;
        public bool HasActiveOscillators => oscillators.Length > 0;
        public void AdvanceTransport(long timestamp) { }
        public IEnumerable<OscillatorSnapshot> GetOscillators() => oscillators;
        public void OnTransitionBegin() { }
        public void OnTransitionEnd() { }
    }

    /// <summary>
    /// Records every latched source in order; Read answers 0 for every target, and IsClean holds
    /// while nothing is latched.
    /// </summary>
    private sealed class RecordingPoisonStore : IPoisonStore
    {
        public List<PoisonSource> Latched { get; } = new();
        public void Poison(PoisonSource source) => Latched.Add(source);
        public double Read(PoisonTarget target) => 0;
        public bool IsClean => Latched.Count == 0;
    }

    /// <summary>
    /// All expectations are fixed except ExpectedCanUseMidi, which the poison test sets to 0.
    /// </summary>
    private sealed class Security(IPoisonStore store, int canUseMidi) : ISecurityContext
    {
        public IPoisonStore PoisonStore => store;
        public int PatchedUniverseCount => 1;
        public int ExpectedMaxUniverses => 1;
        public int ExpectedMaxVstChannels => 0;
        public int ExpectedCanUseMidi => canUseMidi;
        public int ExpectedAllowedManufacturerCount => 0;
        public bool IsSeedStoreInitialized => true;
        public int SeedFragmentCount => 0;
    }

    /// <summary>Runs one frame the way the merge service does: contributors in priority order.</summary>
    private static IOutputSnapshot RunFrame(UnifiedMergeEngine engine, params IContributor[] contributors)
    {
        engine.BeginFrame();
        // Contributors are sorted by DefaultPriority ascending, so the argument order does not
        // matter, and any contributor whose IsActive is false is skipped for the frame.
        foreach (var c in contributors.OrderBy(c => c.DefaultPriority))
            if (c.IsActive) c.Contribute(engine, 1);
        engine.EndFrame();
        return engine.GetSnapshot();
    }

    [Fact]
    public void Frame_FromFadersProgrammerAndMidi_HigherPriorityWinsAndMidiIsHtp()
    {
        // Two universes: the asserts read flat DMX address 513 at universe 1, channel 1, that is
        // 513 = 512 + 1.
        using var engine = new UnifiedMergeEngine(2);
        var faders = new FaderBaseContributor(new Faders(
            new FaderSnapshot { DmxAddress = 0, Value = 10 },
            new FaderSnapshot { DmxAddress = 1, Value = 20 },
            new FaderSnapshot { DmxAddress = 513, Value = 90 }));
        var programmer = new ProgrammerContributor(new Programmer(new ProgrammerSnapshot { DmxAddress = 1, Value = 5 }));
        // The MIDI fader sits on the same address as the fader at 90, with a value of 50 inside
        // bounds 0 to 100.
        var midi = new MidiContributor(new Midi(null,
            new MidiFaderSnapshot { DmxAddress = 513, HasMidiValue = true, MidiValue = 50, LowerBound = 0, UpperBound = 100, Minimum = 0, Maximum = 100 }));

        var snapshot = RunFrame(engine, midi, programmer, faders);

        Assert.Equal(10, snapshot.GetValue(0, 0));
        Assert.Equal(5, snapshot.GetValue(0, 1));   // programmer overrides the fader base
        Assert.Equal(90, snapshot.GetValue(1, 1));  // MIDI is HTP: 50 does not pull 90 down
        Assert.Equal(SourceType.Programmer, engine.GetSourceSnapshot().GetActiveSource(0, 1).Source);
        // The first frame on a fresh engine is numbered 1.
        Assert.Equal(1, snapshot.FrameNumber);
    }

    [Fact]
    public void LockedFader_KeepsItsValueAgainstHigherPriority()
    {
        using var engine = new UnifiedMergeEngine(1);
        var faders = new FaderBaseContributor(new Faders(new FaderSnapshot { DmxAddress = 7, Value = 33, IsLocked = true }));
        var programmer = new ProgrammerContributor(new Programmer(new ProgrammerSnapshot { DmxAddress = 7, Value = 200 }));

        // Faders are passed before programmer, but RunFrame sorts by priority, so the lock alone
        // keeps 33.
        Assert.Equal(33, RunFrame(engine, faders, programmer).GetValue(0, 7));
        // Locks last one frame: without the locked fader the programmer value goes through.
        Assert.Equal(200, RunFrame(engine, programmer).GetValue(0, 7));
    }

    [Fact]
    public void LedMapping_SplitsSixteenBitLevelIntoCoarseAndFine_OnlyWhileActive()
    {
        using var engine = new UnifiedMergeEngine(1);
        // Value is a 16-bit level: 0x1234 splits into coarse 0x12 at DmxAddress 10 and fine 0x34
        // at FineDmxAddress 11. FineDmxAddress -1 writes only the coarse byte, 0xFF from 0xFF00.
        var source = new Leds(
            new LedChannelOutput { DmxAddress = 10, FineDmxAddress = 11, Value = 0x1234 },
            new LedChannelOutput { DmxAddress = 20, FineDmxAddress = -1, Value = 0xFF00 });
        var led = new LedMappingContributor(source);

        var snapshot = RunFrame(engine, led);
        Assert.Equal(0x12, snapshot.GetValue(0, 10));
        Assert.Equal(0x34, snapshot.GetValue(0, 11));
        Assert.Equal(0xFF, snapshot.GetValue(0, 20));

        // Switching the mapping off and running another frame on the same engine leaves channel 10
        // at 0, so the 0x12 from the previous frame is not held.
        source.HasActiveLedMapping = false;
        Assert.Equal(0, RunFrame(engine, led).GetValue(0, 10));
    }

    [Fact]
    public void Batches_DropOutOfRange_FallbackFillsOnlyUnwrittenChannels_MutedSourceIgnored()
    {
        using var engine = new UnifiedMergeEngine(1);
        engine.BeginFrame();
        // Only the first of the three scene writes lands: universe 3 does not exist in a
        // one-universe engine and channel 600 is out of range. Neither rejected write throws.
        engine.ContributeBatch(new[]
        {
            Contribution.Create(0, 1, 50, SourceType.Scene),
            Contribution.Create(3, 1, 99, SourceType.Scene),
            Contribution.Create(0, 600, 99, SourceType.Scene),
        });
        // Fallback values land only where no regular contribution landed this frame. Channel 1
        // keeps the scene's 50 over 7, while channel 2 gets 8 and is attributed to DmxInput.
        engine.ContributeFallbackBatch(new[]
        {
            Contribution.Create(0, 1, 7, SourceType.DmxInput),
            Contribution.Create(0, 2, 8, SourceType.DmxInput),
        });
        // Audio is muted before its HTP write, so the engine drops that write and channel 3 stays
        // at 0 rather than 255.
        engine.SetSourceMuted(SourceType.Audio, true);
        engine.Contribute(Contribution.CreateHtp(0, 3, 255, 10, SourceType.Audio));
        engine.EndFrame();

        var snapshot = engine.GetSnapshot();
        Assert.Equal(50, snapshot.GetValue(0, 1));
        Assert.Equal(8, snapshot.GetValue(0, 2));
        Assert.Equal(0, snapshot.GetValue(0, 3));
        Assert.Equal(SourceType.DmxInput, engine.GetSourceSnapshot().GetActiveSource(0, 2).Source);
    }

    [Fact]
    public void Channels_KeepTheHigherPriority_AndAnAverageOfOneSourceIsItsValue()
    {
        using var engine = new UnifiedMergeEngine(1);
        engine.BeginFrame();
        // On channel 1 the programmer's 200, built with 150 as its fourth argument, stays ahead of
        // the scene's 50 that arrives after it.
        engine.Contribute(new Contribution(0, 1, 200, 150, BlendMode.Ltp, 1, SourceType.Programmer));
        engine.Contribute(Contribution.Create(0, 1, 50, SourceType.Scene));
        // An average over one source is that source's value (80); over the two sources on channel
        // 3 it is (10 + 30) / 2 = 20.
        engine.Contribute(new Contribution(0, 2, 80, 100, BlendMode.Average, 1, SourceType.Scene));
        engine.Contribute(new Contribution(0, 3, 10, 100, BlendMode.Average, 1, SourceType.Scene));
        engine.Contribute(new Contribution(0, 3, 30, 100, BlendMode.Average, 1, SourceType.Audio));
        engine.EndFrame();

        var snapshot = engine.GetSnapshot();
        Assert.Equal(200, snapshot.GetValue(0, 1));
        Assert.Equal(80, snapshot.GetValue(0, 2));
        Assert.Equal(20, snapshot.GetValue(0, 3));
    }

    [Fact]
    public void Oscillator_SwingsAFaderAboveHalfAroundItsBase()
    {
        using var engine = new UnifiedMergeEngine(1);
        // At half a cycle the sine is at its peak: base 200 plus amount 40.
        var oscillator = new OscillatorContributor(new Oscillators(new OscillatorSnapshot
        {
            IsRunning = true, Func = OscillatorFunc.Sine, Speed = 1, ShapeNormalized = 0.5, Amount = 40,
            Faders = new[] { new FaderOscillatorData { DmxAddress = 5, BaseValue = 200 } }
        }));
        // The fader base has the same address and value as the oscillator's BaseValue; a result of
        // 240 rather than 200 shows the oscillator's swing is what the channel ends with.
        var faders = new FaderBaseContributor(new Faders(new FaderSnapshot { DmxAddress = 5, Value = 200 }));

        Assert.Equal(240, RunFrame(engine, faders, oscillator).GetValue(0, 5));
    }

    [Fact]
    public void MidiFaderWithDefaultBounds_ReachesFullDmxAtFullTravel()
    {
        using var engine = new UnifiedMergeEngine(1);
        // LowerBound and Minimum are left at their defaults. MidiValueMath.Scale turns the 7-bit
        // controller values 127 and 64 into MidiValue, and the asserts pin full travel at 255 and
        // 64 at 129.
        var midi = new MidiContributor(new Midi(null,
            new MidiFaderSnapshot { DmxAddress = 3, HasMidiValue = true, MidiValue = MidiValueMath.Scale(127), UpperBound = 255, Maximum = 255 },
            new MidiFaderSnapshot { DmxAddress = 4, HasMidiValue = true, MidiValue = MidiValueMath.Scale(64), UpperBound = 255, Maximum = 255 }));

        var snapshot = RunFrame(engine, midi);

        Assert.Equal(255, snapshot.GetValue(0, 3));
        Assert.Equal(129, snapshot.GetValue(0, 4));
    }

    [Fact]
    public void MidiWithoutEntitlement_LatchesPoisonOnEveryThirdFrame()
    {
        var store = new RecordingPoisonStore();
        using var engine = new UnifiedMergeEngine(1);
        // canUseMidi 0 is the no-entitlement case named by the test.
        var midi = new MidiContributor(new Midi(new Security(store, canUseMidi: 0),
            new MidiFaderSnapshot { DmxAddress = 0, HasMidiValue = true, MidiValue = 100, UpperBound = 100, Maximum = 100 }));

        // Two frames pass with nothing latched, and the third latches exactly one MidiContributor
        // entry, so the check fires on every third frame rather than on each one.
        RunFrame(engine, midi);
        RunFrame(engine, midi);
        Assert.Empty(store.Latched);
        RunFrame(engine, midi);
        Assert.Equal(new[] { PoisonSource.MidiContributor }, store.Latched);
    }
}
