using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RALBENOR.Rendering.Timing;

/// <summary>
/// Frame timer for Windows: raises the system timer resolution to 1 ms while it lives, so the
/// coarse sleep of each frame wakes close to its deadline.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class WindowsFrameTimer : ManagedFrameTimer
{
    private const uint PeriodMs = 1;
    private bool _disposed;

    [LibraryImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static partial uint TimeBeginPeriod(uint period);

    [LibraryImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static partial uint TimeEndPeriod(uint period);

    public WindowsFrameTimer()
    {
        if (TimeBeginPeriod(PeriodMs) != 0)
            throw new PlatformNotSupportedException("timeBeginPeriod failed.");
    }

    public override void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        TimeEndPeriod(PeriodMs);
    }
}
