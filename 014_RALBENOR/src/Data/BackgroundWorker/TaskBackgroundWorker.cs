using System.Diagnostics;
using RALBENOR.Data.Logger;

namespace RALBENOR.Data.BackgroundWorker;

public abstract class TaskBackgroundWorker : BackgroundWorkerBase
{
	public TaskBackgroundWorker(
		ITimingProvider timingProvider,
		IRalbenorLogger logger,
		int workingIntervalMilliseconds,
		bool startWork = true)
		: base(timingProvider, logger, workingIntervalMilliseconds, startWork)
	{
		_cancellation = new CancellationTokenSource();
	}

	// Runs the loop; a derived constructor calls it once the fields its WorkStep uses are set,
	// so no step runs before that constructor finishes.
	protected void StartWorkingThread()
	{
		CancellationToken token = _cancellation.Token;
		_task = Task.Run(RunLoop, token);
	}

	private void RunLoop()
	{
		try
		{
			do
			{
				// Measures from the start of the step, so WaitExactly can wait out only the rest
				// of the interval.
				_stopwatch.Restart();
				WorkStep();
				TimingProvider.WaitExactly(_stopwatch, WorkingIntervalMilliseconds);
			}
			while (DoWork);
		}
		catch (Exception exception)
		{
			// An exception ends the loop for good; the worker does not restart.
			SerilogLogger.Instance.LogException(exception);
		}
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		_cancellation.Cancel();
	}

	private readonly CancellationTokenSource _cancellation;

	private Task? _task;

	private readonly Stopwatch _stopwatch = new Stopwatch();
}
