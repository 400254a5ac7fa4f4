/*
 * Runs work on the UI thread in three ways: awaited, posted without waiting, or through an Rx
 * scheduler.
 */
using System.Reactive.Concurrency;

namespace RALBENOR.Avalonia.Utils.Threading;

public interface IUiThreadScheduler
{
    bool CheckAccess();
    Task RunOnUiThreadAsync(Action action);
    Task<T> RunOnUiThreadAsync<T>(Func<T> func);
    void Post(Action action);
    IScheduler Scheduler { get; }
}
