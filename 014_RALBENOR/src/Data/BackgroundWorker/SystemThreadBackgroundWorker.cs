using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using RALBENOR.Data.Logger;

namespace RALBENOR.Data.BackgroundWorker
{
    /// <summary>
    /// Base class of a background worker using a System thread.
    /// </summary>
    public abstract class SystemThreadBackgroundWorker : BackgroundWorkerBase
    {
        private readonly Thread backgroundWorkingThread;

        private Thread BackgroundWorkingThread => backgroundWorkingThread;

        private readonly Stopwatch workerStopwarch = new Stopwatch();
        private readonly bool usePreciseCpuConsumingWait;

        private readonly IAppSettings? appSettings;

        private IAppSettings? AppSettings => appSettings;

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemThreadBackgroundWorker"/> class.
        /// </summary>
        /// <param name="timingProvider">Provider for timing related services.</param>
        /// <param name="logger">Logger responsible for logging messages and exceptions.</param>
        /// <param name="workingIntervalMilliseconds">The interval to invoke the worker step in milliseconds.</param>
        /// <param name="usePreciseCpuConsumingWait">if set to <c>true</c> waits between worker iterations will be more precise but lead to higher CPU consumption.</param>
        /// <param name="startWork">if set to <c>true</c> the worker will start automatically; otherwise, it must be started manually.</param>
        /// <param name="isBackground">if set to <c>true</c> the worker thread will be a background thread.</param>
        /// <param name="priority">The priority to use for the worker thread.</param>
        [ExcludeFromCodeCoverage]
        public SystemThreadBackgroundWorker(ITimingProvider timingProvider, IRalbenorLogger logger, int workingIntervalMilliseconds,
            bool usePreciseCpuConsumingWait = true, bool startWork = true, bool isBackground = true, ThreadPriority priority = ThreadPriority.Normal,
            IAppSettings? appSettings = null)
            : base(timingProvider, logger, workingIntervalMilliseconds, startWork)
        {
            this.appSettings = appSettings;

            // The thread is created here but started only by StartWorkingThread, so WorkStep does
            // not run before a derived constructor finishes.
            backgroundWorkingThread = new Thread(this.WorkerThread)
            {
                IsBackground = isBackground,
                Priority = priority,
            };

            this.usePreciseCpuConsumingWait = usePreciseCpuConsumingWait;
        }

        /// <summary>
        /// Starts the background thread; a derived constructor calls it once the fields its
        /// WorkStep uses are set.
        /// </summary>
        protected void StartWorkingThread() => BackgroundWorkingThread.Start();

        /// <summary>
        /// Loops until DoWork is false. Each pass runs one WorkStep and then waits out the rest of
        /// the interval measured from the start of that step.
        /// </summary>
        private void WorkerThread()
        {
            // A do-while runs at least one step even when DoWork is already false at start.
            do
            {
                // Exception handling must be provided.
                try
                {
                    // Read once per pass so a change in the interval takes effect on the next
                    // pass, never partway through a wait.
                    int workingIntervalMilliseconds = WorkingIntervalMilliseconds;

                    // Restart the timer.
                    workerStopwarch.Restart();

                    // Work once.
                    WorkStep();

                    // Run at least in the intervall specified.
                    // Waiting means consuming CPU power.
                    if (usePreciseCpuConsumingWait)
                    {
                        // Low CPU Consumption propterties:
                        // Thread.Sleep consumes significant less power compared to a tight loop.
                        // However, it is very inaccurate and might not return after the exact method time passed.
                        // Calling Thread.Sleep(0) will yield CPU to another thread. This reduces power.
                        double lowCpuRefreshCadence = 0.95;
                        // When KeepWorkingInBackground is set, the cadence argument is 0 and this
                        // tolerance is passed; otherwise 0.95 and 0.7 are passed.
                        double lowCpuMilliSecondsTolerance = 0.2;

                        // Use rough sleeping and precise calculation starvation for more power saving potential.
                        // Use more power and precise calculation starvation for more accurate timings.
                        double highCpuRefreshCadence = 0.7;

                        // Make sure internal working time passed after method execution has passed.
                        if (workerStopwarch.ElapsedMilliseconds < workingIntervalMilliseconds)
                        {
                            // Wait inexactly most of the remaining time but no risk to including real time.
                            TimingProvider.WaitExactly(workerStopwarch, workingIntervalMilliseconds,
                                AppSettings != null && AppSettings.KeepWorkingInBackground ? 0 : lowCpuRefreshCadence,
                                AppSettings != null && AppSettings.KeepWorkingInBackground ? lowCpuMilliSecondsTolerance : highCpuRefreshCadence);
                        }
                    }
                    else
                    {
                        // Less precise wait cycle - waits time minus execution time offset for better
                        int delayValue = Convert.ToInt32(workingIntervalMilliseconds - workerStopwarch.ElapsedMilliseconds);
                        // Recomputed from the stopwatch after each sleep, so oversleeping ends the
                        // loop early. Example: interval 50, step took 12, so 38 ms remain, spent
                        // as sleeps of 10, 10, 10 and then about 8.
                        while (delayValue > 0 && DoWork)
                        {
                            // Sleep 10 ms max to allow disposal can kill thread promptly.
                            int delay = delayValue > 10 ? 10 : delayValue;
                            // Capped at 10 ms so a cleared DoWork is noticed within about one
                            // slice.
                            TimingProvider.ThreadSleep(delay);
                            delayValue = Convert.ToInt32(workingIntervalMilliseconds - workerStopwarch.ElapsedMilliseconds);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and the loop goes on, so a failing step repeats on every
                    // pass without stopping the thread.
                    Logger.LogException(e);
                    TimingProvider.WaitExactly(workerStopwarch, WorkingIntervalMilliseconds);
                }
            }
            while (DoWork);
        }
    }
}
