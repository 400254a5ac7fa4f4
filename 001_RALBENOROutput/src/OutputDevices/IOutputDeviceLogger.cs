/*
 * Records sent and received bytes, keyed by device object or by name and some with timestamps,
 * plus filtered-message lookups and buffer dumps, and exposes an AllMessagesLogged flag.
 */
namespace RALBENOR.Output.OutputDevices;

public interface IOutputDeviceLogger : IDisposable
{
  void LogSend(IOutputDevice outputDevice, DateTime timestamp, byte[] data);
  void LogSend(string deviceName, byte[] data);
  void LogReceive(IOutputDevice outputDevice, DateTime timestamp, byte[] data);
  void LogReceive(IOutputDevice outputDevice, byte[] data);
  void LogReceive(string deviceName, byte[] data);
  void LogGetNextMessage(string deviceName, string filter, byte[] result);
  void LogAllBufferData(string name, IEnumerable<KeyValuePair<DateTimeOffset, byte[]>> actualData);

  bool AllMessagesLogged { get; }
}
