namespace RALBENOR.Data.Time;

// Runs work off the caller's current thread and returns a Task that completes when the work has finished.
// Injected so worker bodies stay free of static Task.Run and can be exercised without a thread pool.
public interface IBackgroundWork
{
    /// <summary>
    /// The returned task completes when the async work does, and faults if the work faults.
    /// </summary>
    Task Run(Func<Task> work);

    /// <summary>
    /// Runs synchronous work; the task faults if the action throws.
    /// </summary>
    Task Run(Action work);
}
