/*
 * Common contract for managed USB DMX devices: identity queries for hardware version, serial
 * number and firmware, a firmware update, and DMX sending. The hardware-version and serial queries
 * each have an overload that also takes an IOutputDeviceLocker, so a caller can pass in the locker
 * it works under.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DORMEREL.Devices;
using DORMEREL.Devices.Data;
using RALBENOR.Output.OutputDevices;

namespace RALBENOR.Output.ProManaged;

public interface IProManagedDevice
{
  public int LabelOffset { get; }
  public IDeviceEndpointDescription EndpointDescription { get; }

  Task<byte> QueryHardwareVersionAsync(CancellationToken cancellationToken);
  Task<byte> QueryHardwareVersionAsync(IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken);
  Task<DmxSerialNumberResponse> GetSerialNumberAsync(IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken);
  Task<DmxSerialNumberResponse> GetSerialNumberAsync(CancellationToken cancellationToken);
  Task<FirmwareDescription> GetFirmwareVersionAsync(CancellationToken cancellationToken);
  /// <summary>
  /// Progress arrives as an int; the phase callback is optional and reports ProFirmwareUpdatePhase
  /// values.
  /// </summary>
  Task UpdateFirmwareAsync(byte[] encryptedFirmware, Action<int> reportProgress, CancellationToken cancellationToken, Action<ProFirmwareUpdatePhase>? reportPhase = null);

  ValueTask SendDmxAsync(byte[] dmx, CancellationToken cancellationToken);
  /// <summary>
  /// This overload names the target universe by id; the other names none.
  /// </summary>
  ValueTask SendDmxAsync(ushort universeId, byte[] dmx, CancellationToken cancellationToken);
}
