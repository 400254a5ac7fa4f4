using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RALBENOR.Rendering.Timing;

/// <summary>
/// Frame timer for macOS: the coarse sleep of each frame is a <c>nanosleep</c>, which the
/// kernel wakes with sub-millisecond accuracy.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed partial class MacOsFrameTimer : ManagedFrameTimer
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Timespec
    {
        public long Seconds;
        public long Nanoseconds;
    }

    [LibraryImport("libSystem.dylib", EntryPoint = "nanosleep")]
    private static partial int NanoSleep(ref Timespec request, IntPtr remain);

    protected override void Sleep(TimeSpan duration)
    {
        long ns = duration.Ticks * 100;
        var request = new Timespec { Seconds = ns / 1_000_000_000L, Nanoseconds = ns % 1_000_000_000L };
        NanoSleep(ref request, IntPtr.Zero);
    }
}
