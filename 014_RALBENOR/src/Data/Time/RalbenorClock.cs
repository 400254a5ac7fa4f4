using System.Reactive.Concurrency;

namespace RALBENOR.Data.Time;

/// <summary>
/// Shared extensions over <see cref="TimeProvider"/> used across RALBENOR.
/// </summary>
public static class RalbenorClock
{
    /// <summary>
    /// Current monotonic time in milliseconds since the <paramref name="clock"/> origin.
    /// <para>
    /// <b>Overflow-safe.</b> Splitting the division around the frequency avoids the overflow
    /// of <c>ticks * 1000</c> on large tick counts.
    /// </para>
    /// </summary>
    public static long NowMs(this TimeProvider clock)
    {
        var ticks = clock.GetTimestamp();
        var freq = clock.TimestampFrequency;

        // Splitting into whole seconds and remainder keeps the multiply small. For example, with
        // freq 1000 and ticks 12345, 12*1000 + 345*1000/1000 gives 12345 ms.
        return (ticks / freq) * 1000L + (ticks % freq) * 1000L / freq;
    }
}
