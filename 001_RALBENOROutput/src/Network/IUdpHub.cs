/*
 * Attaches message handlers per port, removes them asynchronously with cancellation, and sends
 * byte payloads to a host given as a string or an IPAddress.
 */
using System.Net;
using RALBENOR.Data.Logger;
using DORMEREL.Devices.MessageHandlers;

namespace RALBENOR.Output.Network;

public interface IUdpHub
{
  IRalbenorLogger Logger { get; set; }
  void AddListener(ushort port, ISourceMessageHandler handler);
  Task RemoveListenerAsync(ushort port, ISourceMessageHandler handler, CancellationToken cancellationToken);
  void Send(string ip, ushort port, byte[] data);
  void Send(IPAddress ipAddress, ushort port, byte[] data);
}
