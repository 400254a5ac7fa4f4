/*
 * Accumulates incoming byte arrays, exposes a DataAvailable event and returns the next message
 * that passes a filter; the timeout and the logger can be changed.
 */
using DORMEREL.Devices.MessageFilters;

namespace RALBENOR.Output.OutputDevices;

public interface IMessageBuffer
{
  event Action DataAvailable;
  void AddData(byte[] data);
  void ChangeTimeout(TimeSpan timeout);
  byte[] GetNextMessage(IMessageFilter filter);
  void ChangeLogger(IOutputDeviceLogger logger);
}
