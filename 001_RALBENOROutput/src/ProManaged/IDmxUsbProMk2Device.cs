/*
 * Adds a second DMX port to the managed-device contract, with reading and setting that port's
 * parameters and sending an initial key, along with standalone show support.
 */
using DORMEREL.Devices.Data;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Output.ProManaged;

// for `dormerel DMX USB PRO mk2` device.
public interface IDmxUsbProMk2Device : IDmxUsbDevice, IProManagedDevice, IStandaloneShowDevice
{
  Task<DmxUsbProParamsType> GetParametersForPort2Async(CancellationToken cancellationToken);
  Task SendInitApiKeyAsync(CancellationToken cancellationToken);
  Task SetParametersForPort2Async(DmxUsbProSetParamsType dmxParameters, CancellationToken cancellationToken);
}
