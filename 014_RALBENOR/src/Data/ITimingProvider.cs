/*
 * Declares timing, UI-thread and platform helpers behind one interface. Callers use it to wait,
 * marshal work to the UI thread and query the OS without calling platform APIs themselves.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Data;

/// <summary>
/// Timing, UI-thread and platform helpers (<see cref="TimingProvider"/>; the Avalonia build runs UI
/// work on the dispatcher).
/// </summary>
public interface ITimingProvider
{
    Task<double> GetCpuUsageForProcessInPercentAsync(CancellationToken cancellationToken);
    long GetRamUsedSizeInBytes();
    Task DelayAsync(TimeSpan timeSpan, CancellationToken cancellationToken);
    Task DelayAsync(int millisecondsDelay);
    /// <summary>
    /// The async form takes a cancellation token; the void form below takes none.
    /// </summary>
    Task ExecuteInUIThreadAsync(Action action, CancellationToken cancellationToken);
    void ExecuteInUIThread(Action action);
    bool CheckUiThread();
    DateTimeOffset GetNowUtc();
    DateTimeOffset ConvertToLocalTime(DateTimeOffset dateTimeOffset);
    bool IsWindowsPlatform();
    bool IsMacOSPlatform();
    string GetOSVersion();
    void ThreadSleep(int milliseconds);
    void WaitExactly(Stopwatch sw, int waitIntervalMilliseconds);
    /// <summary>
    /// Adds per-platform coefficients to the Stopwatch-based wait, one for macOS and one for
    /// Windows.
    /// </summary>
    void WaitExactly(Stopwatch sw, int waitIntervalMilliseconds, double waitOneCoefficientMacOS, double waitOneCoefficientWindows);
}
