/*
 * Disposable periodic timer: it is started with a period, stopped, and WaitForTrigger waits for
 * its next tick.
 */
namespace RALBENOR.Data.Timers;

public interface IRalbenorTimer : IDisposable
{
    void WaitForTrigger();

    void Start(TimeSpan period);

    void Stop();
}
