namespace RALBENOR.Data.BackgroundWorker;

/// <summary>
/// Runs registered periodic jobs on one shared timer (<see cref="PeriodicJobManager"/>).
/// </summary>
public interface IPeriodicJobManager
{
    void AddJob(IPeriodicJob job);
    void RemoveJob(IPeriodicJob job);
}
