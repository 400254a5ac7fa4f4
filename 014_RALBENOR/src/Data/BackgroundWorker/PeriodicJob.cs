using CommunityToolkit.Diagnostics;

namespace RALBENOR.Data.BackgroundWorker;

/// <summary>
/// Runs an <see cref="IJob" /> every <see cref="Interval" /> on the shared periodic job timer.
/// </summary>
/// <remarks>
/// By default the first run fires immediately, then every interval.
/// Set <see cref="FirstRunAfterInterval" /> to let <see cref="IJob.WorkStepAsync" /> run only once the interval has elapsed since
/// registration.
/// </remarks>
public sealed class PeriodicJob : IPeriodicJob
{
	/// <summary>
	/// The job is required; interval and first-run mode come only from the init setters, so a job's
	/// schedule is fixed once it is registered.
	/// </summary>
	public PeriodicJob(IJob job)
	{
		Guard.IsNotNull(job, nameof(job));

		_job = job;
	}

	/// <inheritdoc />
	public IJob Job => _job;

	/// <inheritdoc />
	public TimeSpan Interval
	{
		get => _interval;
		init => _interval = value;
	}

	/// <inheritdoc />
	public bool FirstRunAfterInterval
	{
		get => _firstRunAfterInterval;
		init => _firstRunAfterInterval = value;
	}

	private readonly IJob _job;
	/// <summary>
	/// Must be above zero: PeriodicJobManager.AddJob rejects a zero or negative interval.
	/// </summary>
	private readonly TimeSpan _interval;
	private readonly bool _firstRunAfterInterval;
}
