using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using RALBENOR.Rendering.Stage;

namespace RALBENOR.ObveZa;

/// <summary>
/// The motion made when a controller says nothing.
///
/// A live console drives the stage's fixtures, so idle motion belongs here and
/// never in the console's own preview.
/// </summary>
public static partial class StageIdleSwing
{
    /// <summary>Either side of the home pose - six degrees in all.</summary>
    public const float SwingDegrees = 3f;

    /// <summary>
    /// How long the swing takes to run between its two ends.
    ///
    /// Three seconds each way is slow, so it reads as air in the room rather
    /// than as programmed motion.
    /// </summary>
    public static readonly TimeSpan HalfCycle = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The swing, in degrees either side of home, after the given time.
    ///
    /// A cosine from both ends rather than a straight line, so each turn starts
    /// and ends at rest; at six degrees the difference is not large enough to
    /// matter, and it costs nothing.
    /// </summary>
    internal static float Swing(TimeSpan elapsed)
    {
        // The phase runs from 0 to 2 over one full cycle: 0 to 1 going out, 1 to 2 coming back. At
        // 4.5 s with a 3 s half cycle, 4.5 % 6 is 4.5, so the phase is 1.5.
        var through = (elapsed.TotalSeconds % (2 * HalfCycle.TotalSeconds)) / HalfCycle.TotalSeconds;
        // This folds the return leg back onto the outward one, so a phase of 1.5 becomes 0.5 and
        // the motion retraces its path instead of jumping back to the start.
        var up = through <= 1 ? through : 2 - through;
        // This eases 0 to 1 along a half cosine, so the motion has zero speed at both ends. At up
        // 0.5 the ease is 0.5, which maps to 0 degrees, the home pose.
        var ease = 0.5 - 0.5 * Math.Cos(Math.PI * up);

        // This maps the eased 0..1 onto -3..+3 degrees, so elapsed zero gives -3, one end of the
        // swing rather than home.
        return (float)(-SwingDegrees + 2 * SwingDegrees * ease);
    }

    /// <summary>
    /// The stage steady: pan and tilt at home, the same fixed colour and
    /// intensity that <see cref="Swing"/> layers motion onto.
    ///
    /// Computed once and reused per frame.
    /// </summary>
    public static MovingHeadState Rest { get; } = StageLightState.Home.ToHeadState();

    /// <summary>The rest pose with the pan turned by the swing after the given time.</summary>
    public static MovingHeadState At(TimeSpan elapsed) => Rest with { PanDegrees = Rest.PanDegrees + Swing(elapsed) };

    /// <summary>
    /// One pose per tick of the given scheduler, the elapsed time taken as the
    /// number of ticks so far times the frame length.
    /// </summary>
    public static IObservable<MovingHeadState> Swing(IScheduler clock, TimeSpan frame) =>
        global::System.Reactive.Linq.Observable
            .Interval(frame, clock)
            .Select(i => At(TimeSpan.FromTicks(frame.Ticks * (i + 1))));
}
