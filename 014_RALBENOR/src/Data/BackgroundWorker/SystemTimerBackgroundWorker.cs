/*
 * Runs WorkStep from a System.Threading.Timer callback at a fixed interval. A compare-and-swap on
 * _state lets one callback run a step at a time, and overlapping callbacks are counted as skipped.
 * Once DoWork turns false, the next callback disposes the timer.
 */
using RALBENOR.Data.Logger;
using Timer = System.Threading.Timer;

namespace RALBENOR.Data.BackgroundWorker;

public abstract class SystemTimerBackgroundWorker : BackgroundWorkerBase
{
	private Timer? WorkTimer
	{
		get => _timer;
		set => _timer = value;
	}

	public SystemTimerBackgroundWorker(
		ITimingProvider timingProvider,
		IRalbenorLogger logger,
		int intervalMilliseconds)
		: base(timingProvider, logger, intervalMilliseconds, startWork: true)
	{
		WorkTimer = new Timer(Callback, null, intervalMilliseconds, intervalMilliseconds);
	}

	private void Callback(object? state)
	{
		if (!DoWork)
		{
			WorkTimer?.Dispose();
			return;
		}
		// CompareExchange returns the prior value, so Busy means another callback's step is still
		// running.
		if (IsBusy(Interlocked.CompareExchange(ref _state, Busy, Idle)))
		{
			_skippedSteps++;
			// Logs only every 10,000th skip.
			if (_skippedSteps % 10_000 == 0)
			{
				Logger.LogInfo($"Skip step. Total skipped steps: {SkippedSteps}");
			}

			return;
		}

		try
		{
			WorkStep();
		}
		catch (Exception exception)
		{
			Logger.LogException(exception);
		}
		finally
		{
			// Resets to Idle even when WorkStep throws, so later callbacks are not skipped
			// forever.
			Interlocked.CompareExchange(ref _state, Idle, Busy);
		}
	}

	private static bool IsBusy(uint value)
	{
		return value == Busy;
	}

	public override void UpdateInterval(int intervalMilliseconds)
	{
		base.UpdateInterval(intervalMilliseconds);
		// A due time of zero fires immediately, then repeats at the new interval.
		WorkTimer?.Change(0, intervalMilliseconds);
	}

	public int SkippedSteps => _skippedSteps;

	~SystemTimerBackgroundWorker()
	{
		Dispose(disposing: false);
	}

	private Timer? _timer;

	private const uint Idle = 0u;

	private const uint Busy = 1u;

	private uint _state;

	private int _skippedSteps;
}
