using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.ProManaged;
using DORMEREL.Devices.Ralbenor;

namespace RALBENOR.Output.OutputDevices.Usb.Ralbenor;

/// <summary>
/// An RALBENOR hardware device that also acts as a proxy for DORMEREL and Art-Net devices found behind it.
/// </summary>
public interface IRalbenorHwDevice : IProManagedDevice
{
  /// <summary>
  /// Null until parameters have been read from the device.
  /// </summary>
  RalbenorHwGetParameters? CurrentParameters { get; }
  RalbenorHwSetParameters DefaultParameters { get; }
  /// <summary>
  /// Time between requests to the device while scanning.
  /// </summary>
  TimeSpan DeviceRequestInterval { get; }
  IEnumerable<IRalbenorDormerelDeviceDescription> DormerelDevices { get; }
  /// <summary>
  /// Raised when the set of DORMEREL devices found behind this device changes.
  /// </summary>
  event EventHandler<IEnumerable<IRalbenorDormerelDeviceDescription>> DormerelDevicesChanged;
  event EventHandler<RalbenorArtNetDeviceDescriptions> RalbenorArtNetDeviceDescriptionsChanged;
  Task<RalbenorHwGetParameters> GetParametersAsync(CancellationToken cancellationToken);
  Task<RalbenorHwGetParameters> GetParametersAsync(IOutputDeviceLocker locker, CancellationToken cancellationToken);
  Task SetDormerelDeviceParametersAsync(IRalbenorDormerelDeviceDescription dormerelDeviceDescription, CancellationToken cancellationToken);
  string GetProxyAddress();
  /// <summary>
  /// Returns the parameters the device reports once the new ones are set.
  /// </summary>
  Task<RalbenorHwGetParameters> SetParametersAsync(RalbenorHwSetParameters parameters, CancellationToken cancellationToken);
  RalbenorOdeDeviceDescription GetParametersForDormerelDevice(RalbenorOdeDeviceDescription odeDeviceDescription);
  OutputConfig GetOutputConfigForRemoteDevice(IRalbenorDormerelDeviceDescription ralbenorDormerelDeviceDescription);
  string GetTargetDeviceAddress(OutputConfig config);
  T GetParametersForDormerelDevice<T>(OutputConfig outputConfig) where T : IRalbenorDormerelDeviceDescription;
  /// <summary>
  /// Builds the bytes of a DMX update for the Art-Net universe at the given address without sending
  /// them.
  /// </summary>
  byte[] GetDmxUniverseDeviceUpdateData(byte[] universe, IPAddress ipAddress, ushort artNetUniverseNumber);
  ValueTask SendDmxUniverseDeviceUpdateAsync(byte[] universe, IPAddress ipAddress, ushort artNetUniverseNumber, CancellationToken cancellationToken);
  /// <summary>
  /// Starting and stopping scanning controls when DormerelDevicesChanged can be raised.
  /// </summary>
  void StartScanningDevices();
  void StopScanningDevices();
}
