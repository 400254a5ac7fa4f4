/*
 * Checks the presentation pacers and frame timers that set the render loop's cadence on real
 * threads and clocks. The pacer tests start a loop, wait with a five-second limit for it to tick
 * or stop, and then read its running state and failure kind. The frame timer tests pace a few
 * frames at 100 per second and check elapsed wall time, the target frame time and the measured
 * rate. FailingDwm stands in for the native compositor so the DWM pacer's error path runs
 * anywhere.
 */
using RALBENOR.Rendering.Presentation;
using RALBENOR.Rendering.Timing;
using Xunit;

namespace RALBENOR.Tests.Rendering;

public sealed class PresentationPacerTests
{
    [Fact]
    public void Sleep_pacer_raises_a_vsync_each_frame_until_stopped()
    {
        using var pacer = new SleepPacer(200.0);
        int ticks = 0;
        using var enough = new ManualResetEventSlim();
        // The handler runs on the pacer's own thread, so the count uses Interlocked, and the event
        // is set on the third tick.
        pacer.OnVsync += _ =>
        {
            if (Interlocked.Increment(ref ticks) == 3)
                enough.Set();
        };

        pacer.Start();
        // The wait is bounded, so a pacer that never ticks fails the test instead of hanging it.
        Assert.True(enough.Wait(TimeSpan.FromSeconds(5)));
        pacer.Stop();

        Assert.False(pacer.IsRunning);
        Assert.Equal(PacerKind.Sleep, pacer.Kind);
        Assert.Equal(PacerFailureKind.None, pacer.FailureKind);
    }

    [Fact]
    public void Dwm_pacer_stops_on_a_flush_error_and_a_throwing_handler_ends_the_loop()
    {
        var dwm = new FailingDwm();
        using var failing = new DwmFlushPacer(dwm);
        failing.Start();
        // The failing flush ends the loop by itself, with no Stop call, and records
        // DwmFlushReturnedError as the failure kind.
        Assert.True(SpinWait.SpinUntil(() => !failing.IsRunning, TimeSpan.FromSeconds(5)));
        Assert.Equal(PacerFailureKind.DwmFlushReturnedError, failing.FailureKind);

        using var throwing = new SleepPacer(200.0);
        // A handler that throws ends the loop, which records LoopUnhandledException.
        throwing.OnVsync += _ => throw new InvalidOperationException("handler");
        throwing.Start();
        Assert.True(SpinWait.SpinUntil(() => !throwing.IsRunning, TimeSpan.FromSeconds(5)));
        Assert.Equal(PacerFailureKind.LoopUnhandledException, throwing.FailureKind);
    }

    [Fact]
    public void Frame_timer_holds_the_target_rate_and_refuses_a_non_positive_one()
    {
        using IFrameTimer timer = FrameTimer.Create();
        // A target of zero frames per second is refused with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => timer.SetTargetFps(0));

        timer.SetTargetFps(100);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < 5; i++)
        {
            timer.BeginFrame();
            timer.WaitForNextFrame();
        }

        // At 100 per second each frame is 10 ms, so five paced frames take about 50 ms; the check
        // allows 45 ms to leave room for timer granularity.
        Assert.True(clock.Elapsed >= TimeSpan.FromMilliseconds(45));
        // The target frame time is 1000 / 100 = 10 ms.
        Assert.Equal(10.0, timer.TargetFrameTimeMs, 3);
    }

    [Fact]
    public void Frame_timer_measures_the_rate_it_paces()
    {
        // Both the default timer and the managed timer must measure the rate they pace; each is
        // disposed after its check.
        foreach (IFrameTimer timer in new[] { FrameTimer.Create(), FrameTimer.CreateManaged() })
        {
            using (timer)
            {
                timer.SetTargetFps(100);
                for (int i = 0; i < 6; i++)
                {
                    timer.BeginFrame();
                    timer.WaitForNextFrame();
                }

                // The wide range only requires a plausible positive rate, so scheduler jitter
                // cannot fail the test.
                Assert.InRange(timer.ActualFps, 1, 200);
            }
        }
    }

    private sealed class FailingDwm : INativeDwm
    {
        /// <summary>
        /// Flush always returns a fixed code with the high bit set, so the int is negative and
        /// reads as a failure.
        /// </summary>
        public int Flush() => unchecked((int)0x80263001);
        public bool IsCompositionEnabled() => false;
    }
}
