/*
 * A disposable receiver with a settable universe listener, started asynchronously under a
 * cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.Network;

public interface IUniverseReceiver : IDisposable
{
  IUniverseListener UniverseListener { get; set; }
  Task StartAsync(CancellationToken cancellationToken);
}
