using RALBENOR.Data.Logger;

namespace RALBENOR.Data.BackgroundWorker;

/// <summary>
/// A worker that runs <see cref="WorkStep"/> in a loop at an interval (<see cref="BackgroundWorkerBase"/>).
/// </summary>
public interface IBackgroundWorker : IDisposable
{
    IRalbenorLogger Logger { get; }
    int WorkingIntervalMilliseconds { get; }
    void StartWork();
    void WorkStep();
    void UpdateInterval(int intervalMilliseconds);
}
