using RALBENOR.Rendering.Timing;

namespace RALBENOR.Rendering.Presentation;

/// <summary>
/// Pacer for when the desktop offers no vsync source: it sleeps on a frame timer at a fixed
/// rate.
/// </summary>
public sealed class SleepPacer : ThreadedPacer
{
    private readonly IFrameTimer _timer;

    public SleepPacer(double hz)
    {
        _timer = FrameTimer.Create();
        _timer.SetTargetFps(hz);
        _timer.BeginFrame();
    }

    public override PacerKind Kind => PacerKind.Sleep;

    protected override PacerFailureKind WaitForVsync()
    {
        _timer.WaitForNextFrame();
        _timer.BeginFrame();
        return PacerFailureKind.None;
    }

    public override void Dispose()
    {
        base.Dispose();
        _timer.Dispose();
    }
}
