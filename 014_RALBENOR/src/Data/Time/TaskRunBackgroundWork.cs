namespace RALBENOR.Data.Time;

/// <summary>
/// Production <see cref="IBackgroundWork"/>: fire-and-forget onto the ambient ThreadPool.
/// Swapped out (synchronous) in tests so ordering stays deterministic.
/// </summary>
public sealed class TaskRunBackgroundWork : IBackgroundWork
{
    /// <summary>
    /// The returned task is not awaited here; any exception stays on that task.
    /// </summary>
    public Task Run(Func<Task> work) => Task.Run(work);

    public Task Run(Action work) => Task.Run(work);
}
