namespace RALBENOR.Rendering.Presentation;

/// <summary>
/// Windows pacer: <c>DwmFlush</c> returns at the compositor's next vertical blank. An error
/// code from it stops the pacer.
/// </summary>
public sealed class DwmFlushPacer : ThreadedPacer
{
    private readonly INativeDwm _dwm;

    public DwmFlushPacer(INativeDwm dwm)
    {
        _dwm = dwm ?? throw new ArgumentNullException(nameof(dwm));
    }

    public override PacerKind Kind => PacerKind.DwmFlush;

    protected override PacerFailureKind WaitForVsync() =>
        _dwm.Flush() == 0 ? PacerFailureKind.None : PacerFailureKind.DwmFlushReturnedError;
}
