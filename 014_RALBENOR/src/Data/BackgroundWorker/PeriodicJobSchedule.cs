namespace RALBENOR.Data.BackgroundWorker;

/// <summary>
/// Due-time bookkeeping for <see cref="PeriodicJobManager" />, with all time supplied by the caller.
/// </summary>
/// <remarks>
/// A job is due when nothing it launched is still running and its interval has elapsed since the last launch.
/// The running step is the whole guard: a new step cannot start behind one still in flight, so concurrency is one per job
/// and a step that finishes before the next arrives stacks nothing.
/// </remarks>
public sealed class PeriodicJobSchedule
{
	public int Count
	{
		get
		{
			using Lock.Scope _ = _lock.EnterScope();
			return _jobs.Count;
		}
	}

	public void Add(IPeriodicJob job, DateTimeOffset now)
	{
		ArgumentNullException.ThrowIfNull(job);

		using Lock.Scope _ = _lock.EnterScope();
		if (TryIndexOf(job) >= 0)
		{
			return;
		}

		// With FirstRunAfterInterval the job counts as just run; otherwise a null LastRun makes it
		// due at once.
		_jobs.Add(new ScheduledJob(job) { LastRun = job.FirstRunAfterInterval ? now : null });
	}

	public void Remove(IPeriodicJob job)
	{
		using Lock.Scope _ = _lock.EnterScope();
		int index = TryIndexOf(job);
		if (index >= 0)
		{
			_jobs.RemoveAt(index);
		}
	}

	/// <summary>
	/// Launches every due job and returns the tasks it created.
	/// </summary>
	/// <remarks>
	/// The tasks are returned, never awaited here. A step's own exception stays in its task, where
	/// <see cref="PeriodicJobManager" /> observes it.
	/// </remarks>
	public IReadOnlyList<Task> RunDue(DateTimeOffset now, CancellationToken cancellationToken)
	{
		List<ScheduledJob> due = null;
		Task[] tasks;
		using (Lock.Scope _ = _lock.EnterScope())
		{
			foreach (ScheduledJob job in _jobs)
			{
				if (IsDue(job, now))
				{
					// LastRun is stamped with the launch time, not the finish time, so a step that
					// takes 3 s on a 10 s interval still starts every 10 s.
					job.LastRun = now;
					(due ??= []).Add(job);
				}
			}
		}

		// The common idle case allocates nothing.
		if (due is null)
		{
			return Array.Empty<Task>();
		}

		tasks = new Task[due.Count];
		for (int i = 0; i < due.Count; i++)
		{
			// Launched outside the lock so a step that runs synchronously cannot block or re-enter
			// the schedule while it is held.
			Task task = Launch(due[i].Job, cancellationToken);
			using Lock.Scope _ = _lock.EnterScope();
			due[i].RunningTask = task;
			tasks[i] = task;
		}

		return tasks;
	}

	/// <summary>
	/// How long until the next job is due, or <c>null</c> when nothing is left to wait for.
	/// </summary>
	/// <remarks>
	/// A job mid-flight contributes nothing: it is woken by its own step, not by the clock. A zero
	/// answer means a job is due now.
	/// </remarks>
	public TimeSpan? NextDueIn(DateTimeOffset now)
	{
		TimeSpan? result = null;
		using (Lock.Scope _ = _lock.EnterScope())
		{
			foreach (ScheduledJob item in _jobs)
			{
				Task task = item.RunningTask;
				if (task is not null && !task.IsCompleted)
				{
					continue;
				}

				TimeSpan timeSpan = item.LastRun is DateTimeOffset lastRun
					? lastRun + item.Job.Interval - now
					: TimeSpan.Zero;
				if (timeSpan < TimeSpan.Zero)
				{
					// Overdue jobs clamp to zero so the timer fires at once instead of receiving a
					// negative due time.
					timeSpan = TimeSpan.Zero;
				}

				if (!result.HasValue || timeSpan < result)
				{
					result = timeSpan;
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Tasks of steps that are still running, for the shutdown join.
	/// </summary>
	public IReadOnlyList<(string Name, Task Task)> Running
	{
		get
		{
			List<(string, Task)> list = [];
			using (Lock.Scope _ = _lock.EnterScope())
			{
				foreach (ScheduledJob item in _jobs)
				{
					Task task = item.RunningTask;
					if (task is not null && !task.IsCompleted)
					{
						list.Add((item.Job.Job.GetType().Name, task));
					}
				}
			}

			return list;
		}
	}

	private static bool IsDue(ScheduledJob job, DateTimeOffset now)
	{
		DateTimeOffset value;
		Task task = job.RunningTask;
		if (task is not null && !task.IsCompleted)
		{
			return false;
		}

		DateTimeOffset? lastRun = job.LastRun;
		if (lastRun.HasValue)
		{
			value = lastRun.GetValueOrDefault();
			// Example: LastRun 12:00:00, interval 5 s, now 12:00:05 gives 5 s, which is due.
			return now - value >= job.Job.Interval;
		}

		return true;
	}

	private static Task Launch(IPeriodicJob job, CancellationToken cancellationToken)
	{
		try
		{
			ValueTask valueTask = job.Job.WorkStepAsync(cancellationToken);
			// A synchronously completed step shares Task.CompletedTask, so no task is allocated
			// for it.
			return valueTask.IsCompletedSuccessfully ? Task.CompletedTask : valueTask.AsTask();
		}
		catch (Exception exception)
		{
			// A synchronous throw becomes a faulted task, so the caller logs it the same way as an
			// asynchronous failure.
			return Task.FromException(exception);
		}
	}

	// Job counts here are small, so a linear search by reference identity is enough.
	private int TryIndexOf(IPeriodicJob job)
	{
		for (int i = 0; i < _jobs.Count; i++)
		{
			if (_jobs[i].Job == job)
			{
				return i;
			}
		}

		return -1;
	}

	private readonly Lock _lock = new();
	private readonly List<ScheduledJob> _jobs = [];

	private sealed class ScheduledJob
	{
		public ScheduledJob(IPeriodicJob job)
		{
			_job = job;
		}

		public IPeriodicJob Job => _job;

		public DateTimeOffset? LastRun
		{
			get => _lastRun;
			set => _lastRun = value;
		}

		public Task RunningTask
		{
			get => _runningTask;
			set => _runningTask = value;
		}

		private readonly IPeriodicJob _job;
		private DateTimeOffset? _lastRun;
		private Task _runningTask;
	}
}
