/*
 * Asynchronously creates an output config under a device lock, with cancellation.
 */
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices;

public interface IOutputConfigCreator
{
  Task CreateConfigAsync(OutputConfig config, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken);
}
