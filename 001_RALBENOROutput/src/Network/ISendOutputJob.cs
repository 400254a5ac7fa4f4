/*
 * A background-worker job that carries its own adjustable interval in milliseconds.
 */
using RALBENOR.Data.BackgroundWorker;

namespace RALBENOR.Output.Network;

public interface ISendOutputJob : IJob
{
  int IntervalMilliseconds { get; set; }
}
