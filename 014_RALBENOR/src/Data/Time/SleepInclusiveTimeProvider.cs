using System.Runtime.InteropServices;

namespace RALBENOR.Data.Time;

/// <summary>
/// An OS-native monotonic clock that keeps counting during system sleep.
/// <para>
/// <list type="bullet">
/// <item><description><b>macOS</b> — <c>clock_gettime_nsec_np</c>, in nanoseconds</description></item>
/// <item><description><b>Windows</b> — <c>GetTickCount64</c>, in milliseconds</description></item>
/// </list>
/// Other platforms fall back to the base provider.
/// </para>
/// </summary>
public sealed class SleepInclusiveTimeProvider : TimeProvider
{
    /// <summary>macOS clock id passed to clock_gettime_nsec_np.</summary>
    private const int CLOCK_MONOTONIC = 6;

    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();

    [DllImport("libc", EntryPoint = "clock_gettime_nsec_np")]
    private static extern ulong clock_gettime_nsec_np(int clk_id);

    private static readonly SleepInclusiveTimeProvider s_instance = new();

    public static SleepInclusiveTimeProvider Instance => s_instance;

    private SleepInclusiveTimeProvider()
    {
    }

    /// <summary>
    /// Ticks per second: 1000 on Windows, 1_000_000_000 on macOS.
    /// </summary>
    public override long TimestampFrequency
    {
        get
        {
            // GetTickCount64 counts in milliseconds, so this frequency must match GetTimestamp, or
            // elapsed times computed by TimeProvider will be wrong.
            if (OperatingSystem.IsWindows()) return 1_000L;
            if (OperatingSystem.IsMacOS()) return 1_000_000_000L;

            // Other platforms use the base provider for both frequency and timestamp, so the two
            // stay consistent with each other.
            return base.TimestampFrequency;
        }
    }

    /// <summary>
    /// Raw OS monotonic tick count.
    /// </summary>
    public override long GetTimestamp()
    {
        // Casting ulong to long is fine while the count stays below long.MaxValue.
        if (OperatingSystem.IsWindows()) return (long)GetTickCount64();
        // The CLOCK_MONOTONIC value here is the macOS id declared above, not the Linux one, and it
        // is only passed on macOS.
        if (OperatingSystem.IsMacOS()) return (long)clock_gettime_nsec_np(CLOCK_MONOTONIC);

        return base.GetTimestamp();
    }
}
