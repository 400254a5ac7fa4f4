namespace RALBENOR.Data.BackgroundWorker;

/// <summary>
/// One step of periodic work, run by <see cref="PeriodicJobManager"/> through an <see cref="IPeriodicJob"/>.
/// </summary>
public interface IJob
{
    ValueTask WorkStepAsync(CancellationToken cancellationToken);
}
