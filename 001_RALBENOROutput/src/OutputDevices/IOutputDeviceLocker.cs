/*
 * A lock handle for one endpoint, with async or try-style acquire, release, a state check and
 * disposal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.OutputDevices;

public interface IOutputDeviceLocker : IDisposable {
  string Endpoint { get; }
  ValueTask LockAsync(CancellationToken cancellationToken);
  bool TryLock();
  void Unlock();
  bool CheckLocked();
}
