/*
 * Extends a Pro-managed device with receive-on-change setup, universe listener registration, DMX
 * packet requests, port 1 parameter reads and writes, and an RDM accessor.
 */
using RALBENOR.Data.BackgroundWorker;
using RALBENOR.Output.Network;

namespace RALBENOR.Output.ProManaged;

public interface IDmxUsbDevice : IProManagedDevice
{
  Task SetReceiveDmxOnChangeAsync(DORMEREL.Devices.Data.ReceiveDmxOnChangeOptions sendDmxOnChange, CancellationToken cancellationToken);
  void AddListener(IUniverseListener listener);
  void RemoveListener(IUniverseListener listener);
  ValueTask SendDmxPacketRequestAsync(CancellationToken cancellationToken);
  Task<DORMEREL.Devices.Data.DmxUsbProParamsType> GetParametersForPort1Async(CancellationToken cancellationToken);
  Task SetParametersForPort1Async(DORMEREL.Devices.Data.DmxUsbProSetParamsType dmxParameters, CancellationToken cancellationToken);
  /// <summary>
  /// The types chain: GetParametersForPort1Async yields the DmxUsbProParamsType that
  /// GetFirmwareDescription takes, and its FirmwareDescription is what HasRdmSupport takes.
  /// </summary>
  bool HasRdmSupport(DORMEREL.Devices.Data.FirmwareDescription firmware);
  DORMEREL.Devices.Data.FirmwareDescription GetFirmwareDescription(DORMEREL.Devices.Data.DmxUsbProParamsType port1Parameters);
  IRdmDevice Rdm { get; }
}
