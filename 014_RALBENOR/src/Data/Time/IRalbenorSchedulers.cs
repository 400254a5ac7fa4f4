/*
 * Supplies the Rx IScheduler that timed reactive code is given as its clock.
 */
using System.Reactive.Concurrency;

namespace RALBENOR.Data.Time;

public interface IRalbenorSchedulers
{
    IScheduler Time { get; }
}
