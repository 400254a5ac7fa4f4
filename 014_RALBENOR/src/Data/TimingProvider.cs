using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using CancellationToken = System.Threading.CancellationToken;

namespace RALBENOR.Data;

/// <summary>
/// Timing, platform and resource-usage helpers: asynchronous delays, precise waits,
/// OS detection, CPU/RAM measurement and release-date lookup.
/// </summary>
public class TimingProvider : ITimingProvider
{
    private const string WindowsPlatformName = "Windows";
    private const string MacOsPlatformName = "MacOS";
    /// <summary>
    /// Fraction of the remaining time spent in a blocking wait; spinning covers the rest.
    /// </summary>
    public const double WaitOneCoefficientMacOS = 0.95;
    public const double WaitOneCoefficientWindows = 0.7;
    private const string RalbenorDevelopmentVersion = "13.13.13.13";
    private const int OneElement = 1;
    private const int FortyMilliseconds = 40;
    /// <summary>
    /// Counts WaitExactly calls; on Windows only even-numbered calls block, the others spin for the
    /// whole time.
    /// </summary>
    private int _waitCounter;

    // Wait time for measuring CPU
    private const int MilliSecDelayCpuMeasuring = 1000;
    // Divider for measuring CPU is twice because of using 2 processes (Render and UI)
    private const int CpuDividerNumber = 2;
    /// <summary>
    /// Never signalled in this class, so WaitOne always runs until its timeout and acts as a sleep.
    /// </summary>
    private readonly ManualResetEvent _waitHandler = new(false);

    #region PerformanceCounters
    public async Task<double> GetCpuUsageForProcessInPercentAsync(CancellationToken cancellationToken)
    {
        //Use Async/Await to not to generate the deadlock on the UI thread
        var startTime = DateTime.UtcNow;
        // Processor time of all threads of this process, in every mode.
        var startCpuUsage = Process.GetCurrentProcess().TotalProcessorTime;

        // A cancelled token ends the measurement with a TaskCanceledException.
        await Task.Delay(MilliSecDelayCpuMeasuring, cancellationToken)
            .ConfigureAwait(false);

        var endTime = DateTime.UtcNow;
        var endCpuUsage = Process.GetCurrentProcess().TotalProcessorTime;

        var cpuUsedMs = (endCpuUsage - startCpuUsage).TotalMilliseconds;
        var totalMsPassed = (endTime - startTime).TotalMilliseconds;

        // Normalised across all cores: 500 ms of CPU over 1000 ms on 4 cores gives 12.5.
        var cpuUsageTotal = (cpuUsedMs / (Environment.ProcessorCount * totalMsPassed)) * 100d;

        return cpuUsageTotal;
    }

    public long GetRamUsedSizeInBytes()
    {
        // Physical memory currently mapped to the process, not the managed heap size.
        return Process.GetCurrentProcess().WorkingSet64;
    }
    #endregion

    public Task DelayAsync(TimeSpan timeSpan, CancellationToken cancellationToken)
    {
        return Task.Delay(timeSpan, cancellationToken);
    }

    /// <summary>
    /// Asynchronously delays for the given number of milliseconds.
    /// </summary>
    public Task DelayAsync(int millisecondsDelay)
    {
        return Task.Delay(millisecondsDelay);
    }

    /// <summary>
    /// Asynchronously executes an action in UI thread.
    /// </summary>
    public virtual Task ExecuteInUIThreadAsync(Action action, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Executes an action in UI thread.
    /// </summary>
    public virtual void ExecuteInUIThread(Action action)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Checks whether the UI thread execution is available.
    /// </summary>
    public virtual bool CheckUiThread()
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Gets a current Utc date time.
    /// </summary>
    public DateTimeOffset GetNowUtc()
    {
        return DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Converts UTC time to user's local time
    /// </summary>
    public DateTimeOffset ConvertToLocalTime(DateTimeOffset dateTimeOffset)
    {
        return dateTimeOffset.ToLocalTime();
    }

    /// <summary>
    /// <para>Gets the OS platform type.</para>
    /// <returns>True if OS platform is Windows, otherwise False.</returns>
    /// </summary>
    public virtual bool IsWindowsPlatform()
    {
        var isWindowsPlatform = false;

        try
        {
            isWindowsPlatform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }
        catch (Exception)
        {
            // Fallback only when the runtime check throws; the match is a case-sensitive substring
            // test.
            if (RuntimeInformation.OSDescription.Contains(WindowsPlatformName))
            {
                isWindowsPlatform = true;
            }
        }

        return isWindowsPlatform;
    }

    /// <summary>
    /// <para>Gets the OS platform type.</para>
    /// <returns>True if OS platform is MacOS, otherwise False.</returns>
    /// </summary>
    public bool IsMacOSPlatform()
    {
        var isMacOSPlatform = false;

        try
        {
            isMacOSPlatform = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }
        catch (Exception)
        {
            if (RuntimeInformation.OSDescription.Contains(MacOsPlatformName))
            {
                isMacOSPlatform = true;
            }
        }

        return isMacOSPlatform;
    }

    /// <summary>
    /// <returns>OS Name and Version.</returns>
    /// </summary>
    public string GetOSVersion()
    {
        // If the lookup below throws, anything that is not Windows is reported as MacOS.
        var currentOs = IsWindowsPlatform() ? WindowsPlatformName : MacOsPlatformName;

        try
        {
            var os = Environment.OSVersion.Version.ToString();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                os = $"{WindowsPlatformName} {os}";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                os = $"{MacOsPlatformName} {os}";
            }
            else
            {
                // Other systems, such as Linux, are named by their full OS description.
                os = $"{RuntimeInformation.OSDescription} {os}";
            }

            currentOs = os;
        }
        catch (Exception)
        {
            // ignored
        }

        return currentOs;
    }

    /// <summary>
    /// <returns>OS Version Number.</returns>
    /// </summary>
    public Version GetOSVersionNumber()
    {
        return Environment.OSVersion.Version;
    }

    /// <summary>
    /// <para>Wait for X amount of milliseconds while not using the CPU. /// </para>
    /// <para>Function thread.sleep() does not guarantee to release after the desired time has passed because the OS wants to switch to the other threads. /// </para>
    /// </summary>
    public void ThreadSleep(int milliseconds)
    {
        Thread.Sleep(milliseconds);
    }

    /// <summary>
    /// <para>Wait for a desired amount of time as simple as possible.</para>
    /// <para>Implementation is crucial.. to measure time, use a high resolution clock, because different
    /// operating systems have different tick lengths for milliseconds.. even the same operating system
    /// sometimes have different tick lengths for milliseconds...</para>
    /// <param name="waitIntervalMilliseconds">The delay in milliseconds.</param>
    /// <para>- parameter 'waitOneCoefficientMacOS' and 'waitOneCoefficientWindows' are uses to fine-tune time
    /// by passing "percentage" of the updated time curve (which is desired by OS developer)...</para>
    /// </summary>
    public void WaitExactly(Stopwatch sw, int waitIntervalMilliseconds, double waitOneCoefficientMacOS, double waitOneCoefficientWindows)
    {
        _waitCounter++;

        // The stopwatch must already be running from the start of the interval, because the time
        // already spent is subtracted.
        var delayInMilliseconds = GetWaitingTime(sw, waitIntervalMilliseconds);

        // With 1 ms or less left, or the interval already overrun, this returns without waiting.
        if (delayInMilliseconds > OneElement)
        {
            PerformWait(delayInMilliseconds, waitOneCoefficientMacOS, waitOneCoefficientWindows);
            // The blocking wait may wake early or late, so the stopwatch is checked again and the
            // remainder is spun.
            SpinWaitForRemainingTime(sw, waitIntervalMilliseconds);
        }
    }

    /// <summary>
    /// <para>Wait for a desired amount of time as simple as possible.</para>
    /// <para>Implementation is crucial.. to measure time, use a high resolution clock, because different
    /// operating systems have different tick lengths for milliseconds.. even the same operating system
    /// sometimes have different tick lengths for milliseconds...</para>
    /// </summary>
    public void WaitExactly(Stopwatch sw, int waitIntervalMilliseconds)
    {
        WaitExactly(sw, waitIntervalMilliseconds, WaitOneCoefficientMacOS, WaitOneCoefficientWindows);
    }

    private void PerformWait(int wait, double percentageMacOs, double percentageWindows)
    {
        var isWindows = IsWindowsPlatform();

        // On macOS every call blocks; on Windows only every second call does.
        if (!isWindows || _waitCounter % 2 == 0)
        {
            // 20 ms on Windows blocks round(20 × 0.7) = 14 ms; from 40 ms on, the full time
            // blocks. On macOS 20 ms blocks 19 ms.
            var coefficient = isWindows ? GetWaitingCoefficient(wait, percentageWindows) : percentageMacOs;

            var delayInMilliseconds = (int)Math.Round(wait * coefficient);

            if (delayInMilliseconds > 0)
            {
                _waitHandler.WaitOne(delayInMilliseconds);
            }
        }
    }

    private static void SpinWaitForRemainingTime(Stopwatch sw, int waitIntervalMilliseconds)
    {
        var spinWaitTime = GetWaitingTime(sw, waitIntervalMilliseconds);

        while (spinWaitTime > OneElement)
        {
            // The iteration count is scaled to the remaining milliseconds, and the loop stops once
            // 1 ms or less is left.
            Thread.SpinWait(spinWaitTime * 1000);
            spinWaitTime = GetWaitingTime(sw, waitIntervalMilliseconds);
        }
    }

    private static double GetWaitingCoefficient(int wait, double percentageWindows)
    {
        // From 40 ms on the full wait time is used; shorter waits use the given percentage.
        return wait >= FortyMilliseconds ? 1d : percentageWindows;
    }

    private static int GetWaitingTime(Stopwatch sw, int waitIntervalMilliseconds)
    {
        // Clamped to 0 once the interval has passed, so callers never see a negative wait.
        return (int)Math.Max(0L, waitIntervalMilliseconds - sw.ElapsedMilliseconds);
    }

    public DateTimeOffset GetRalbenorReleaseDate(string ralbenorVersion)
    {
        // Returned unchanged for the development version or when parsing fails.
        var releaseDate = DateTimeOffset.Now;

        try
        {
            if (!RalbenorDevelopmentVersion.Equals(ralbenorVersion))
            {
                var version = new RalbenorVersion(ralbenorVersion);
                // The version stores the year as an offset from 2000.
                var year = 2000 + version.Year;

                // Midnight UTC on the encoded day; an invalid month or day throws and is logged
                // below.
                releaseDate = new DateTimeOffset(year, version.Month, version.Day, 0, 0, 0, TimeSpan.Zero);
            }
        }
        catch (Exception exception)
        {
            SerilogLogger.Instance.LogException(exception);
        }

        return releaseDate;
    }
}
