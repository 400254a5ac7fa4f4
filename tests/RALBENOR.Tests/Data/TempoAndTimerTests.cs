/*
 * Checks timing code. TempoCalculator reads taps from a TimeProvider that the test advances by
 * hand, so the BPM results are exact. RalbenorTimerPeriodicWait runs on a HighResolutionTimer and
 * is measured against a Stopwatch. The worker tests build their ITimingProvider and
 * IRalbenorLogger with DispatchProxy. CountingWaits counts each WaitExactly call, and StepProbe
 * lets a worker's step report what it saw of a field that its constructor sets before
 * StartWorkingThread.
 */
using System.Diagnostics;
using System.Reflection;
using HiResolutionTimer;
using RALBENOR.Data;
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Timers;
using Xunit;

namespace RALBENOR.Tests.DataTests;

/// <summary>Tap tempo (TempoCalculator) and the high-resolution frame timer that paces output.</summary>
public class TempoAndTimerTests
{
    /// <summary>A clock the test moves by hand.</summary>
    private sealed class ManualClock : TimeProvider
    {
        private long _ticks;
        /// <summary>
        /// One timestamp unit is one TimeSpan tick, so Advance can add TimeSpan ticks directly; 500
        /// ms moves the clock by 5,000,000.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => _ticks;
        public void Advance(int milliseconds) => _ticks += TimeSpan.FromMilliseconds(milliseconds).Ticks;
    }

    [Fact]
    public void TapsHalfASecondApart_Give120Bpm_AndPublishTheTempo()
    {
        var clock = new ManualClock();
        var tempo = new TempoCalculator(clock);
        var published = new List<double>();
        using var _ = tempo.TimeUpdated.Subscribe(t => published.Add(t.bpm));

        // The first tap has nothing to measure against. It returns 0 and publishes nothing, which
        // is why five taps leave four published values.
        Assert.Equal(0, tempo.AddOneBeat());
        double bpm = 0;
        for (int i = 0; i < 4; i++)
        {
            // Each 500 ms gap gives 60000 / 500 = 120 BPM.
            clock.Advance(500);
            bpm = tempo.AddOneBeat();
        }

        Assert.Equal(120, bpm, 6);
        Assert.Equal(new double[] { 120, 120, 120, 120 }, published);
    }

    [Fact]
    public void TapRules_TooFastIsIgnored_TooSlowStartsOver_AverageKeepsTheLast16()
    {
        var clock = new ManualClock();
        var tempo = new TempoCalculator(clock);
        tempo.AddOneBeat();
        clock.Advance(500);
        tempo.AddOneBeat();                       // 120
        clock.Advance(1000);
        Assert.Equal(90, tempo.AddOneBeat(), 6);  // (120 + 60) / 2

        clock.Advance(30);                        // under 50 ms: ignored, the average stays
        Assert.Equal(90, tempo.AddOneBeat(), 6);
        clock.Advance(470);                       // measured from the last accepted tap: 500 ms
        Assert.Equal(100, tempo.AddOneBeat(), 6); // (120 + 60 + 120) / 3

        clock.Advance(3001);                      // over 3 s: the taps start over
        Assert.Equal(0, tempo.AddOneBeat());
        // After the restart, sixteen gaps of 1000 ms and then seventeen of 250 ms are recorded.
        // Averaging all of them would give (16 × 60 + 17 × 240) / 33 ≈ 152.7. The result is 240
        // only because the 60 BPM gaps have left the kept window.
        for (int i = 0; i < 16; i++)
        {
            clock.Advance(1000);
            tempo.AddOneBeat();                   // sixteen taps at 60 BPM
        }
        for (int i = 0; i < 16; i++)
        {
            clock.Advance(250);
            tempo.AddOneBeat();                   // sixteen at 240 push the 60s out
        }
        clock.Advance(250);
        Assert.Equal(240, tempo.AddOneBeat(), 6);
    }

    [Fact]
    public void PeriodicWaitTimer_TicksOncePerPeriod_AndStopReleasesTheWait()
    {
        // The periodic wait wraps a HighResolutionTimer, so this test measures wall-clock time.
        // The using declaration disposes the timer when the test ends.
        using var timer = new RalbenorTimerPeriodicWait(new HighResolutionTimer());
        timer.Start(TimeSpan.FromMilliseconds(20));
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < 5; i++)
            timer.WaitForTrigger();
        sw.Stop();
        // Five periods of 20 ms make 100 ms, and the lower bound sits 5 ms below that.
        Assert.InRange(sw.Elapsed.TotalMilliseconds, 95, 3000); // never early; late only under load

        // After Stop, a waiter must be let through instead of blocking until a next tick; the 500
        // ms bound checks this.
        timer.Stop();
        sw.Restart();
        timer.WaitForTrigger();
        Assert.True(sw.Elapsed.TotalMilliseconds < 500);
    }

    [Fact]
    public void Workers_WhoseStepKeepsFailing_StillWaitOutTheIntervalBetweenSteps()
    {
        // Create returns an object that implements ITimingProvider and routes every call into
        // CountingWaits.Invoke. That object derives from CountingWaits, which is what makes the
        // double cast below work.
        var poolClock = DispatchProxy.Create<ITimingProvider, CountingWaits>();
        var threadClock = DispatchProxy.Create<ITimingProvider, CountingWaits>();
        using var poolWorker = new FailingPoolWorker(poolClock);
        using var threadWorker = new FailingThreadWorker(threadClock);

        // SpinUntil polls for up to ten seconds. A single counted wait shows that the loop went on
        // to its wait after a step threw.
        Assert.True(SpinWait.SpinUntil(() => ((CountingWaits)(object)poolClock).Waits > 0, TimeSpan.FromSeconds(10)));
        Assert.True(SpinWait.SpinUntil(() => ((CountingWaits)(object)threadClock).Waits > 0, TimeSpan.FromSeconds(10)));
    }

    /// <summary>A worker whose every step throws.</summary>
    private sealed class FailingPoolWorker : ThreadPoolBackgroundWorker
    {
        /// <summary>
        /// Both the clock and the logger are DispatchProxy objects. The worker starts stepping as
        /// soon as this constructor calls StartWorkingThread.
        /// </summary>
        public FailingPoolWorker(ITimingProvider clock)
            : base(clock, DispatchProxy.Create<IRalbenorLogger, RunFaultsTests.Recording>(), 5) => StartWorkingThread();

        /// <summary>
        /// Every step throws, so each pass of the worker loop goes through its failure handling.
        /// </summary>
        public override void WorkStep() => throw new InvalidOperationException("resource unavailable");
    }

    /// <summary>A thread worker whose every step throws.</summary>
    private sealed class FailingThreadWorker : SystemThreadBackgroundWorker
    {
        public FailingThreadWorker(ITimingProvider clock)
            : base(clock, DispatchProxy.Create<IRalbenorLogger, RunFaultsTests.Recording>(), 5) => StartWorkingThread();

        public override void WorkStep() => throw new InvalidOperationException("resource unavailable");
    }

    [Fact]
    public void Workers_RunNoStepBeforeTheDerivedConstructorHasSetWhatTheStepUses()
    {
        using var poolWorker = new ReadyPoolWorker(DispatchProxy.Create<ITimingProvider, CountingWaits>());
        using var threadWorker = new ReadyThreadWorker(DispatchProxy.Create<ITimingProvider, CountingWaits>());
        using var taskWorker = new ReadyTaskWorker(DispatchProxy.Create<ITimingProvider, CountingWaits>());

        Assert.Equal("ready", poolWorker.Probe.FirstSeen());
        Assert.Equal("ready", threadWorker.Probe.FirstSeen());
        Assert.Equal("ready", taskWorker.Probe.FirstSeen());
    }

    /// <summary>
    /// What a step of a worker sees of a field its constructor sets. The constructor gives an early step
    /// half a second to run before it sets the field.
    /// </summary>
    private sealed class StepProbe
    {
        private readonly ManualResetEventSlim _stepped = new();
        /// <summary>
        /// The field is volatile so that a step on the worker thread reads the write made by the
        /// constructing thread.
        /// </summary>
        private volatile string? _name;
        private string? _seen;

        public void Construct()
        {
            // Waits up to half a second for a step. A step that runs during this wait, before the
            // field below is set, records "unset".
            _stepped.Wait(TimeSpan.FromMilliseconds(500));
            _name = "ready";
        }

        public void Step()
        {
            // ??= keeps only the first step's observation; later steps leave it unchanged.
            _seen ??= _name ?? "unset";
            _stepped.Set();
        }

        public string? FirstSeen()
        {
            // Blocks for up to ten seconds until some step has run. If none runs in that time,
            // _seen stays null and the test fails.
            _stepped.Wait(TimeSpan.FromSeconds(10));
            return _seen;
        }
    }

    private sealed class ReadyPoolWorker : ThreadPoolBackgroundWorker
    {
        /// <summary>
        /// A field initializer runs before the base constructor, so the probe already exists for
        /// any step the base constructor might start.
        /// </summary>
        public readonly StepProbe Probe = new();

        public ReadyPoolWorker(ITimingProvider clock)
            : base(clock, DispatchProxy.Create<IRalbenorLogger, RunFaultsTests.Recording>(), 5)
        {
            // Construct runs before StartWorkingThread. A step that runs this early can only have
            // been started by the base constructor, and it would land inside Construct's wait.
            Probe.Construct();
            StartWorkingThread();
        }

        public override void WorkStep() => Probe.Step();
    }

    private sealed class ReadyThreadWorker : SystemThreadBackgroundWorker
    {
        public readonly StepProbe Probe = new();

        public ReadyThreadWorker(ITimingProvider clock)
            : base(clock, DispatchProxy.Create<IRalbenorLogger, RunFaultsTests.Recording>(), 5)
        {
            Probe.Construct();
            StartWorkingThread();
        }

        public override void WorkStep() => Probe.Step();
    }

    private sealed class ReadyTaskWorker : TaskBackgroundWorker
    {
        public readonly StepProbe Probe = new();

        public ReadyTaskWorker(ITimingProvider clock)
            : base(clock, DispatchProxy.Create<IRalbenorLogger, RunFaultsTests.Recording>(), 5)
        {
            Probe.Construct();
            StartWorkingThread();
        }

        public override void WorkStep() => Probe.Step();
    }

    /// <summary>A timing provider that counts the waits between steps and sleeps through each.</summary>
    public class CountingWaits : DispatchProxy
    {
        private int _waits;
        public int Waits => Volatile.Read(ref _waits);

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            // Only WaitExactly is counted. Every other ITimingProvider call is ignored and returns
            // null.
            if (targetMethod!.Name == nameof(ITimingProvider.WaitExactly))
            {
                Interlocked.Increment(ref _waits);
                // The second argument goes to Thread.Sleep as milliseconds, so the wait really
                // takes its interval and the loop cannot spin.
                Thread.Sleep((int)args![1]!);
            }
            return null;
        }
    }
}
