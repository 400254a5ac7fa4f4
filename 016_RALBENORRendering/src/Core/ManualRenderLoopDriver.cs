/*
 * Runs a frame only when Step is called, invoking the callback given to Attach and recording its
 * returned command count.
 */
namespace RALBENOR.Rendering.Core;

public sealed class ManualRenderLoopDriver : IRenderLoopDriver
{
    private Func<double, int>? _runFrame;

    public int FramesRun { get; private set; }

    public int CommandsRunLastStep { get; private set; }

    public void Attach(Func<double, int> runFrame)
    {
        _runFrame = runFrame ?? throw new ArgumentNullException(nameof(runFrame));
    }

    public void Detach()
    {
        _runFrame = null;
    }

    public bool Step(double deltaSeconds)
    {
        // The field is read once, so the null check and the call see the same delegate.
        var run = _runFrame;
        if (run is null)
        {
            return false;
        }

        CommandsRunLastStep = run(deltaSeconds);
        FramesRun++;
        return true;
    }
}
