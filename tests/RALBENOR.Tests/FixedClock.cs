/*
 * Supplies a timing provider whose current time is fixed by the constructor, so code that reads
 * GetNowUtc sees the same instant on every call. Every other member throws NotSupportedException.
 * A test that reaches delays, UI-thread dispatch, usage figures or platform checks through this
 * clock therefore fails at once rather than getting a made-up answer.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;

namespace RALBENOR.Tests;

/// <summary>A clock that always reads the given time; the other timing members are not used by the tests.</summary>
internal sealed class FixedClock(DateTimeOffset now) : ITimingProvider
{
    public DateTimeOffset GetNowUtc() => now;
    public Task<double> GetCpuUsageForProcessInPercentAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public long GetRamUsedSizeInBytes() => throw new NotSupportedException();
    /// <summary>
    /// Both DelayAsync overloads throw instead of completing, so awaiting code never gets past a
    /// delay with this clock.
    /// </summary>
    public Task DelayAsync(TimeSpan timeSpan, CancellationToken cancellationToken) => throw new NotSupportedException();
    public Task DelayAsync(int millisecondsDelay) => throw new NotSupportedException();
    public Task ExecuteInUIThreadAsync(Action action, CancellationToken cancellationToken) => throw new NotSupportedException();
    public void ExecuteInUIThread(Action action) => throw new NotSupportedException();
    public bool CheckUiThread() => throw new NotSupportedException();
    public DateTimeOffset ConvertToLocalTime(DateTimeOffset dateTimeOffset) => throw new NotSupportedException();
    public bool IsWindowsPlatform() => throw new NotSupportedException();
    public bool IsMacOSPlatform() => throw new NotSupportedException();
    public string GetOSVersion() => throw new NotSupportedException();
    public void ThreadSleep(int milliseconds) => throw new NotSupportedException();
    public void WaitExactly(Stopwatch sw, int waitIntervalMilliseconds) => throw new NotSupportedException();
    public void WaitExactly(Stopwatch sw, int waitIntervalMilliseconds, double waitOneCoefficientMacOS, double waitOneCoefficientWindows) => throw new NotSupportedException();
}
