using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Logger;

namespace RALBENOR.Data.BackgroundWorker;

/// <summary>
/// Shared control-plane scheduler. One timer callback wakes on the earliest due time, never once per job.
/// <see cref="TimeProvider" /> is the single source of truth for the current UTC time, so tests drive scheduling with a fake clock.
/// </summary>
/// <remarks>
/// The loop is built on a one-shot timer from <see cref="TimeProvider.CreateTimer" /> that is re-armed after every run and
/// after every finished step. Steps run as tasks, so a blocked step stalls only its own job.
/// </remarks>
public sealed class PeriodicJobManager : IPeriodicJobManager, IDisposable
{
	public PeriodicJobManager(TimeProvider clock, IRalbenorLogger logger)
	{
		Guard.IsNotNull(clock, nameof(clock));
		Guard.IsNotNull(logger, nameof(logger));

		_clock = clock;
		_logger = logger;
		// Created disarmed; the first AddJob arms it through Reschedule.
		_timer = clock.CreateTimer(OnTimer, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
	}

	/// <inheritdoc />
	public void AddJob(IPeriodicJob job)
	{
		Guard.IsNotNull(job, nameof(job));

		if (job.Interval <= TimeSpan.Zero)
		{
			throw new ArgumentOutOfRangeException(
				nameof(job),
				job.Interval,
				$"{job.Job.GetType().Name}: a periodic job needs an interval above zero. Work that runs every frame subscribes to IUiTickService (#9266).");
		}

		// Adding the same job again is ignored by the schedule, so its due time is not reset.
		_schedule.Add(job, _clock.GetUtcNow());
		Reschedule();
	}

	private void Reschedule()
	{
		lock (_lock)
		{
			if (_disposed)
			{
				return;
			}

			// A null answer means every job is in flight or none is registered, so the timer stays
			// disarmed until a step completes or a job is added.
			TimeSpan dueIn = _schedule.NextDueIn(_clock.GetUtcNow()) ?? Timeout.InfiniteTimeSpan;
			// One-shot: the period is infinite, so each run must re-arm the timer itself.
			_timer.Change(dueIn, Timeout.InfiniteTimeSpan);
		}
	}

	/// <inheritdoc />
	public void RemoveJob(IPeriodicJob job)
	{
		_schedule.Remove(job);
		Reschedule();
	}

	private void RunDueJobs()
	{
		if (Volatile.Read(in _disposed))
		{
			return;
		}

		foreach (Task task in _schedule.RunDue(_clock.GetUtcNow(), _cancellation.Token))
		{
			// Synchronously finished steps need no continuation; the Reschedule below already
			// accounts for them.
			if (task.IsCompletedSuccessfully)
			{
				continue;
			}

			// A running step is skipped by NextDueIn, so only this continuation wakes the timer
			// for its job again.
			task.ContinueWith(
				OnStepCompleted,
				CancellationToken.None,
				TaskContinuationOptions.ExecuteSynchronously,
				TaskScheduler.Default);
		}

		// Must run after the launches, so jobs just started are seen as in flight and not counted
		// as due now.
		Reschedule();
	}

	private void OnStepCompleted(Task task)
	{
		if (task.IsFaulted)
		{
			_logger.LogException(task.Exception.GetBaseException());
		}

		Reschedule();
	}

	public void Dispose()
	{
		lock (_lock)
		{
			if (_disposed)
			{
				return;
			}

			// Set under the lock so a concurrent Reschedule cannot re-arm a timer that is about to
			// be disposed.
			_disposed = true;
		}

		_timer.Dispose();
		// Cancels the token every step received, so in-flight steps can stop.
		_cancellation.Cancel();
	}

	private void OnTimer(object? _)
	{
		RunDueJobs();
	}

	private readonly TimeProvider _clock;
	private readonly PeriodicJobSchedule _schedule = new();
	private readonly IRalbenorLogger _logger;
	private readonly CancellationTokenSource _cancellation = new();
	private readonly ITimer _timer;
	private readonly Lock _lock = new();
	private bool _disposed;
}
