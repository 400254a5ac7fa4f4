/*
 * Drives MergeService frame by frame through a manual frame driver, so each Tick runs one merge
 * synchronously on the test thread. The tests follow the service's lifecycle: Start puts it in
 * Waiting, and MarkReady lets it reach Normal. Transitions and a publish pause keep the published
 * snapshot apart from the engine's live result. The tests also check that contributor exceptions
 * are gathered once the frame finishes, that the security context latches poison on a frame count,
 * and that zero universes are refused.
 */
using RALBENOR.Merge;
using RALBENOR.Merge.Contributors;
using RALBENOR.Merge.Security;
using RALBENOR.Merge.Service;
using Xunit;

namespace RALBENOR.Tests.Merge;

public class MergeServiceTests
{
    /// <summary>
    /// Tick calls the attached callback synchronously, so it must follow the service attaching its
    /// frame callback; every test here ticks only after Start.
    /// </summary>
    private sealed class ManualDriver : IFrameDriver
    {
        private Action? _runFrame;
        public void Attach(Action runFrame) => _runFrame = runFrame;
        public void Detach() => _runFrame = null;
        public void Tick(int frames = 1) { for (int i = 0; i < frames; i++) _runFrame!(); }
    }

    private sealed class Programmer(params ProgrammerSnapshot[] faders) : IProgrammerDataSource
    {
        /// <summary>
        /// Settable so that a test can change what the programmer contributes between ticks without
        /// registering the contributor again.
        /// </summary>
        public ProgrammerSnapshot[] Faders { get; set; } = faders;
        public bool HasProgrammerFaders => Faders.Length > 0;
        public ReadOnlyMemory<ProgrammerSnapshot> GetProgrammerFaders() => Faders;
        public void OnTransitionBegin() { }
        public void OnTransitionEnd() { }
    }

    private sealed class Faders(params FaderSnapshot[] faders) : IFaderBaseDataSource
    {
        public bool HasFaders => true;
        public ReadOnlyMemory<FaderSnapshot> GetFaders() => faders;
        public void OnTransitionBegin() { }
        public void OnTransitionEnd() { }
    }

    /// <summary>
    /// Always throws from Contribute; it shows that one failing contributor does not stop the
    /// frame.
    /// </summary>
    private sealed class Throwing : IContributor
    {
        public SourceType SourceType => SourceType.Scene;
        public int SourceInstance => 0;
        public bool IsActive => true;
        public int DefaultPriority => 30;
        public void Contribute(IMergeEngine engine, long timestamp) => throw new InvalidOperationException("broken source");
    }

    private sealed class Store : IPoisonStore
    {
        public List<PoisonSource> Latched { get; } = new();
        public void Poison(PoisonSource source) => Latched.Add(source);
        public double Read(PoisonTarget target) => 0;
        public bool IsClean => Latched.Count == 0;
    }

    private sealed class Context(IPoisonStore store) : ISecurityContext
    {
        public IPoisonStore PoisonStore => store;
        public int PatchedUniverseCount => 1;
        public int ExpectedMaxUniverses => 1;
        public int ExpectedMaxVstChannels => 0;
        public int ExpectedCanUseMidi => 1;
        public int ExpectedAllowedManufacturerCount => 0;
        /// <summary>
        /// Reporting an uninitialised seed store is what makes the service latch LockFileExpiry in
        /// the seed-store test.
        /// </summary>
        public bool IsSeedStoreInitialized => false;
        public int SeedFragmentCount => 0;
    }

    [Fact]
    public void DrivenFrames_MergeContributorsInPriorityOrder_AndPublishOnceReady()
    {
        var driver = new ManualDriver();
        using var merge = new MergeService(1, frameDriver: driver);
        var programmer = new Programmer(new ProgrammerSnapshot { DmxAddress = 3, Value = 77 });
        merge.RegisterContributor(new ProgrammerContributor(programmer));
        merge.RegisterContributor(new FaderBaseContributor(new Faders(
            new FaderSnapshot { DmxAddress = 3, Value = 10 }, new FaderSnapshot { DmxAddress = 4, Value = 20 })));
        int completed = 0;
        // Counts every frame, including the one run while still Waiting, so two ticks give 2.
        merge.FrameCompleted += () => completed++;

        merge.Start();
        Assert.Equal(MergeState.Waiting, merge.State);
        // This tick runs while the service is Waiting; only after MarkReady does the next tick
        // move it to Normal.
        driver.Tick();
        merge.MarkReady();
        driver.Tick();

        Assert.Equal(MergeState.Normal, merge.State);
        // The programmer's 77 overrides the fader's 10 on address 3, while address 4 has only the
        // fader's 20.
        Assert.Equal(77, merge.GetSnapshot().GetValue(0, 3));
        Assert.Equal(20, merge.GetSnapshot().GetValue(0, 4));
        Assert.Equal(2, completed);
    }

    [Fact]
    public async Task Transition_ReplaysTheCapturedFrame_UntilContributorsAreReadyAgain()
    {
        var driver = new ManualDriver();
        using var merge = new MergeService(1, frameDriver: driver);
        var programmer = new Programmer(new ProgrammerSnapshot { DmxAddress = 0, Value = 50 });
        merge.RegisterContributor(new ProgrammerContributor(programmer));
        merge.Start();
        merge.MarkReady();
        driver.Tick();

        merge.BeginTransition("program change");
        programmer.Faders = new[] { new ProgrammerSnapshot { DmxAddress = 0, Value = 90 } };
        // During the transition, the published snapshot replays the frame captured before it (50),
        // while the engine itself has already merged the new 90.
        driver.Tick();
        Assert.Equal(50, merge.GetSnapshot().GetValue(0, 0));
        Assert.Equal(90, merge.Engine.GetSnapshot().GetValue(0, 0));

        // Ticks once before awaiting the end task, and awaits it with a timeout so that a
        // transition that never ends fails the test instead of hanging.
        var end = merge.EndTransitionAsync(TimeSpan.FromSeconds(5));
        driver.Tick();
        await end.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(MergeState.Normal, merge.State);
        // Only the frame after the transition ends publishes the new value 90.
        driver.Tick();
        Assert.Equal(90, merge.GetSnapshot().GetValue(0, 0));
    }

    [Fact]
    public void PublishPause_FreezesOutput_ButNotThePreview()
    {
        var driver = new ManualDriver();
        using var merge = new MergeService(1, frameDriver: driver);
        var programmer = new Programmer(new ProgrammerSnapshot { DmxAddress = 0, Value = 1 });
        merge.RegisterContributor(new ProgrammerContributor(programmer));
        merge.Start();
        merge.MarkReady();
        driver.Tick();

        merge.SetPublishPaused(true);
        programmer.Faders = new[] { new ProgrammerSnapshot { DmxAddress = 0, Value = 2 } };
        driver.Tick();

        // While publishing is paused, GetSnapshot keeps the last published value 1, but
        // GetDisplaySnapshot follows the merge and shows 2.
        Assert.Equal(1, merge.GetSnapshot().GetValue(0, 0));
        Assert.Equal(2, merge.GetDisplaySnapshot().GetValue(0, 0));
    }

    [Fact]
    public void FailingContributor_IsReported_WhileTheOthersStillContribute()
    {
        var driver = new ManualDriver();
        using var merge = new MergeService(1, frameDriver: driver);
        merge.RegisterContributor(new Throwing());
        merge.RegisterContributor(new ProgrammerContributor(new Programmer(new ProgrammerSnapshot { DmxAddress = 9, Value = 4 })));
        merge.Start();
        merge.MarkReady();

        // The Tick that runs the frame raises the contributor's exception wrapped in an
        // AggregateException with exactly one inner exception. That same frame still publishes the
        // programmer's value 4.
        var error = Assert.Throws<AggregateException>(() => driver.Tick());
        Assert.IsType<InvalidOperationException>(Assert.Single(error.InnerExceptions));
        Assert.Equal(4, merge.GetSnapshot().GetValue(0, 9));
    }

    [Fact]
    public void UninitialisedSeedStore_LatchesPoisonEvery600Frames()
    {
        var driver = new ManualDriver();
        using var merge = new MergeService(1, frameDriver: driver);
        var store = new Store();
        merge.SetSecurityContext(store, new Context(store));
        merge.Start();

        // No contributors are registered, so the context alone drives this: 599 frames latch
        // nothing and the 600th latches LockFileExpiry once.
        driver.Tick(599);
        Assert.Empty(store.Latched);
        driver.Tick();
        Assert.Equal(new[] { PoisonSource.LockFileExpiry }, store.Latched);
    }

    [Fact]
    public void Constructor_RejectsZeroUniverses_AndEngineRejectsShrinkingToZero()
    {
        // Zero universes is refused both at construction and when an existing engine is shrunk.
        Assert.Throws<ArgumentOutOfRangeException>(() => new MergeService(0));
        using var engine = new UnifiedMergeEngine(2);
        Assert.Throws<ArgumentOutOfRangeException>(() => engine.SetUniverseCount(0));
    }
}
