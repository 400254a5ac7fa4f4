namespace RALBENOR.Data.BackgroundWorker;

/// <summary>
/// A job with its schedule (<see cref="PeriodicJob"/>).
/// </summary>
public interface IPeriodicJob
{
    IJob Job { get; }
    TimeSpan Interval { get; }
    bool FirstRunAfterInterval { get; }
}
