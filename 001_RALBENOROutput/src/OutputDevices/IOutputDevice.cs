/*
 * Common surface of an output device. It gives the device's name, port name, type and supported
 * methods, connection state with close and reconnect, and a data-received event. It also offers
 * raw byte sends and request-reply exchanges, several of which take an IOutputDeviceLocker.
 */
using RALBENOR.Data;
using RALBENOR.Output.OutputDevices.ESP;
using RALBENOR.Output.OutputDevices.Usb.Ralbenor;
using RALBENOR.Output.ProManaged;
using DORMEREL.Devices;
using RALBENOR.Output.OutputDevices.ArtNet;
using DORMEREL.Devices.MessageFilters;

namespace RALBENOR.Output.OutputDevices;

public interface IOutputDevice
{
  event DataReceivedHandler DataReceived;
  IOutputDeviceLogger DeviceInteropLogger { get; set; }
  DeviceType DeviceType { get; set; }
  string PortName {get;}
  /// <summary>
  /// Returns a locker of the kind the locker-taking overloads below accept.
  /// </summary>
  ValueTask<IOutputDeviceLocker> CreateOutputLockAsync(CancellationToken cancellationToken);
  string GetName();
  ICollection<OutputMethod> GetSupportedMethods();

  bool IsConnected { get; }
  void Close();
  Task ReconnectAsync(CancellationToken cancellationToken);
  Task ReconnectAsync(IOutputDeviceLocker deviceLock, CancellationToken cancellationToken);
  ValueTask SendRawDataAsync(byte[] data, CancellationToken cancellationToken);
  ValueTask SendRawDataAsync(byte[] data, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken);
  /// <summary>
  /// Both request forms require a locker and differ only in how the expected reply is described: a
  /// predicate over bytes or an IMessageFilter.
  /// </summary>
  ValueTask<byte[]> SendRawRequestAsync(byte[] request, Func<byte[], bool> expectingDataPredicate, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken);
  ValueTask<byte[]> SendRawRequestAsync(byte[] request, IMessageFilter messageFilter, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken);
}
