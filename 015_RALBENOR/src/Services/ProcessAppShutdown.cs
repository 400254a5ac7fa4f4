namespace RALBENOR.Services;

using global::Avalonia;
using global::Avalonia.Controls.ApplicationLifetimes;

using RALBENOR.Data.Logger;
using RALBENOR.Utils.RecycleBin;

using System;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// Exit flow: the recycle-bin drain runs on its own foreground thread (bounded), the caller's
/// cleanup runs on a background worker, and a safety thread waits for both within their bounds,
/// waits out a short grace window when the cleanup finished in time, and then kills the process.
/// The application lifetime is ended right away on the calling thread.
/// </summary>
public sealed class ProcessAppShutdown : IAppShutdown
{
    /// <summary>Default bound the safety thread waits for the cleanup worker.</summary>
    internal static readonly TimeSpan DefaultDrainBound = TimeSpan.FromSeconds(2);

    /// <summary>Grace window waited out after the cleanup completed within its bound.</summary>
    internal static readonly TimeSpan SuccessGrace = TimeSpan.FromSeconds(3);

    /// <summary>Default bound for the recycle-bin drain.</summary>
    internal static readonly TimeSpan RecycleBinDrainBound = TimeSpan.FromSeconds(40);

    private readonly Action kill;
    private readonly Action endApplication;
    private readonly Action<TimeSpan> waitOut;
    private readonly TimeSpan grace;
    private readonly IRecycleBinQueue? recycleBin;
    private readonly IRalbenorLogger? logger;
    private readonly TimeSpan recycleDrainBound;

    public ProcessAppShutdown(IRecycleBinQueue recycleBin, IRalbenorLogger logger)
        : this(KillProcess, EndApplication, WaitFor, DefaultDrainBound,
               recycleBin ?? throw new ArgumentNullException(nameof(recycleBin)),
               logger ?? throw new ArgumentNullException(nameof(logger))) { }

    /// <summary>
    /// Test constructor: <paramref name="waitOut"/> is the seam for the grace sleep;
    /// <paramref name="recycleBin"/> + <paramref name="logger"/> are the seam for the
    /// recycle-bin drain (which runs on its own thread). Both optional.
    /// </summary>
    internal ProcessAppShutdown(Action kill, Action endApplication, Action<TimeSpan> waitOut, TimeSpan grace,
                                IRecycleBinQueue? recycleBin = null, IRalbenorLogger? logger = null,
                                TimeSpan? recycleDrainBound = null)
    {
        this.kill = kill ?? throw new ArgumentNullException(nameof(kill));
        this.endApplication = endApplication ?? throw new ArgumentNullException(nameof(endApplication));
        this.waitOut = waitOut ?? throw new ArgumentNullException(nameof(waitOut));
        this.grace = grace;
        this.recycleBin = recycleBin;
        this.logger = logger;
        this.recycleDrainBound = recycleDrainBound ?? RecycleBinDrainBound;
    }

    /// <summary>
    /// Entry point called when the app is closing. <paramref name="cleanup"/> runs on a background
    /// worker; a safety thread kills the process once the cleanup and the recycle-bin drain have
    /// finished or their bounds have passed. Returns after ending the application lifetime.
    /// </summary>
    public void Shutdown(Action cleanup)
    {
        ArgumentNullException.ThrowIfNull(cleanup);

        // Recycle-bin drain is its own foreground worker, bounded by the recycle-bin drain bound.
        Thread recycleDrainThread = new(RecycleForegroundWork)
        {
            IsBackground = false,
            Name = "RALBENOR Shutdown Recycle Bin",
        };

        // A foreground thread keeps the process alive after the application lifetime ends, so the
        // drain is not lost when the UI loop exits.
        recycleDrainThread.Start();

        // Main worker: runs the caller's cleanup.
        Thread mainWorker = new(() => cleanup())
        {
            IsBackground = true,
            Name = "RALBENOR Shutdown",
        };

        mainWorker.Start();

        // Safety thread: waits for the cleanup and the recycle-bin drain within their bounds,
        // waits out the grace window if the cleanup finished in time, then kills the process.
        new Thread(() =>
        {
            // The cleanup gets only the grace bound passed to the constructor (two seconds by
            // default); a background worker still running at kill time is simply cut off.
            bool cleanupCompleted = mainWorker.Join(this.grace);
            // This join starts after the cleanup join, so the total wait before the kill can reach
            // grace plus the drain bound, for example 2 s + 40 s = 42 s.
            recycleDrainThread.Join(this.recycleDrainBound);

            // SuccessGrace is waited out only when cleanup finished in time, giving its effects
            // about three more seconds before the kill; a timed-out cleanup goes straight to kill.
            if (cleanupCompleted)
                waitOut(SuccessGrace);

            kill();
        })
        {
            // Background, so this thread alone never holds the process open; it still runs as long
            // as the foreground drain thread does.
            IsBackground = true,
            Name = "RALBENOR Shutdown Safety",
        }
        .Start();

        // This runs on the caller without waiting for any worker, so Shutdown returns while
        // cleanup and the drain are still in progress.
        endApplication();
    }

    /// <summary>
    /// Drains the recycle bin within its bound. Skipped when no bin was passed.
    /// </summary>
    private void RecycleForegroundWork()
    {
        if (recycleBin is null)
            return;

        // Wait blocks this thread for at most the drain bound; a drain that faults makes Wait
        // throw on this thread rather than returning false.
        bool drained = recycleBin.DrainAsync().Wait(recycleDrainBound);

        if (drained)
            return;

        // Log what is still pending so the rare slow-disk path is observable.
        logger?.LogInfo(
            $"AppShutdown.RecycleBinNotDrained: still pending after {recycleDrainBound.TotalSeconds:0} s, " +
            $"exiting anyway: {string.Join("; ", recycleBin.PendingPaths)}");
    }

    /// <summary>Terminates the current process.</summary>
    private static void KillProcess() => Process.GetCurrentProcess().Kill();

    /// <summary>Ends the desktop application lifetime, or kills the process when there is none.</summary>
    private static void EndApplication()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown(0);
            return;
        }

        // Without a desktop lifetime there is nothing to end gracefully, so the process is
        // terminated at once, before the workers finish.
        KillProcess();
    }

    private static void WaitFor(TimeSpan grace)
    {
        // The event is never set, so Wait always returns after the full timeout; this acts as an
        // injectable sleep.
        using var never = new ManualResetEventSlim(initialState: false);
        never.Wait(grace);
    }
}
