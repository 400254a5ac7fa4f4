using System.Diagnostics;
using RALBENOR.Data.Logger;

namespace RALBENOR.Data.BackgroundWorker;

public abstract class ThreadPoolBackgroundWorker : BackgroundWorkerBase
{
	public ThreadPoolBackgroundWorker(
		ITimingProvider timingProvider,
		IRalbenorLogger logger,
		int workingIntervalMilliseconds,
		bool startWork = true)
		: base(timingProvider, logger, workingIntervalMilliseconds, startWork)
	{
	}

	// Queues the loop; a derived constructor calls it once the fields its WorkStep uses are set,
	// so no step runs before that constructor finishes.
	protected void StartWorkingThread()
	{
		ThreadPool.QueueUserWorkItem(OnQueued);
	}

	private void OnQueued(object? _)
	{
		RunLoop();
	}

	private void RunLoop()
	{
		do
		{
			try
			{
				// Read before the step so a change made during it applies from the next iteration.
				int millisecondsTimeout = WorkingIntervalMilliseconds;
				_stopwatch.Restart();
				WorkStep();
				TimingProvider.WaitExactly(_stopwatch, millisecondsTimeout);
			}
			catch (Exception exception)
			{
				// Caught inside the loop, so one failed step is logged and the loop keeps running.
				Logger.LogException(exception);
				TimingProvider.WaitExactly(_stopwatch, WorkingIntervalMilliseconds);
			}
		}
		while (DoWork);
	}

	private readonly Stopwatch _stopwatch = new Stopwatch();
}
