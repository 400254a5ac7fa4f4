/*
 * Classifies output configs by device kind through boolean predicates and builds the matching
 * objects: Pro-managed devices, interops, standalone-show and ESP devices, hardware-device
 * wrappers and firmware converters. It also reads the device type and serial number from an
 * IProManagedDevice, and selects Art-Net configs and subnets with an IOutputDeviceChecker.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.DevicePatch;
using RALBENOR.Output.OutputDevices.ArtNet;
using RALBENOR.Output.OutputDevices.ESP;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using RALBENOR.Output.ProManaged;
using RALBENOR.Output.ProManaged.FirmwareConverters;
using DORMEREL.Devices;

namespace RALBENOR.Output.OutputDevices;

public interface IOutputDeviceClassificator
{
  IProManagedDevice CreateProManagedDevice(IOutputHub outputHub, OutputConfig config);
  /// <summary>
  /// Each predicate inspects an OutputConfig, and several have a DeviceConfigState twin further
  /// down.
  /// </summary>
  bool IsArtNetUnicastDevice(OutputConfig config);
  bool IsArtNetDevice(OutputConfig config);
  bool IsEspDevice(OutputConfig config);
  bool IsFootswitchDevice(OutputConfig config);
  bool IsProManagable(OutputConfig config);
  bool SupportsDmxInput(OutputConfig config);
  bool IsDmxUsbPro(OutputConfig config);
  bool IsDmxUsbProMk2(OutputConfig config);
  bool IsRalbenorHwDevice(OutputConfig config);
  bool IsDmxis(OutputConfig config);
  bool IsPixieDriver(OutputConfig config);
  /// <summary>
  /// The only predicate that also takes a hardware-version byte; its DeviceConfigState twin takes
  /// one too.
  /// </summary>
  bool IsDinPixie2(OutputConfig config, byte hwVersion);
  bool IsUsbDevice(OutputConfig config);
  bool IsRalbenorOdeDevice(OutputConfig config);
  bool IsRalbenorOctoDevice(OutputConfig config);
  bool IsFtdiDevice(OutputConfig config);
  bool IsMidiDevice(OutputConfig config);
  bool IsProxiedDevice(OutputConfig config);
  /// <summary>
  /// A firmware converter comes from a config, from an explicit device type and hardware version,
  /// or asynchronously from an IProManagedDevice; every form needs an ITimingProvider.
  /// </summary>
  IFirmwareConverter GetFirmwareConverter(OutputConfig config, ITimingProvider timingProvider);
  IFirmwareConverter GetFirmwareConverter(DeviceType deviceType, int hwVersion, ITimingProvider timingProvider);
  Task<IFirmwareConverter> GetFirmwareConverterAsync(IProManagedDevice device, ITimingProvider timingProvider, CancellationToken cancellationToken);
  Task<DeviceType> GetDeviceTypeAsync(IProManagedDevice device, CancellationToken cancellationToken);
  /// <summary>
  /// Unlike GetDeviceTypeAsync, this query takes an IOutputDeviceLocker.
  /// </summary>
  Task<string> GetSerialNumberStringAsync(IProManagedDevice device, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken);
  
  /// <summary>
  /// Both Art-Net helpers take the full config list plus an IOutputDeviceChecker, which offers the
  /// subnet and reachability tests.
  /// </summary>
  IEnumerable<OutputConfig> GetArtNetConfigs(
    IEnumerable<OutputConfig> configs,
    IOutputDeviceChecker outputDeviceChecker);
  IEnumerable<ArtNetSubnet> GetArtNetSubnets(
    IEnumerable<OutputConfig> configs,
    IOutputDeviceChecker outputDeviceChecker);

  string CreateConfigUriForArtNetUnicastDevice(OutputConfig config);
  /// <summary>
  /// Builds interop objects bound to one endpoint description: the label-based DORMEREL interop or
  /// the serializer-based one.
  /// </summary>
  IDormerelDmxDeviceInterop CreateDormerelDmxDeviceInterop(IDeviceEndpointDescription deviceEndpointDescription);
  IOutputDeviceInterop CreateDeviceInterop(IDeviceEndpointDescription endpoint);
  IStandaloneShowDevice CreateStandaloneShowDevice(OutputConfig config);
  IEspDevice GetEspDevice(OutputConfig device, RALBENOR.Data.Logger.IRalbenorLogger ralbenorLogger);
  IRalbenorHwDevice GetRalbenorHwDevice(OutputConfig config, IOutputHub outputHub);
  void ClearDeviceCache();
  /// <summary>
  /// These DeviceConfigState overloads mirror a subset of the OutputConfig predicates.
  /// </summary>
  bool IsRalbenorOctoDevice(DeviceConfigState config);
  bool IsRalbenorOdeDevice(DeviceConfigState config);
  bool IsDmxUsbPro(DeviceConfigState config);
  bool IsDmxUsbProMk2(DeviceConfigState config);
  bool IsPixieDriver(DeviceConfigState config);
  bool IsDinPixie2(DeviceConfigState config, byte hwVersion);
  bool IsRalbenorHwDevice(DeviceConfigState config);
  bool IsProManagable(DeviceConfigState config);
  bool IsEspDevice(DeviceConfigState config);
  bool IsArtNetUnicastDevice(DeviceConfigState config);
}
