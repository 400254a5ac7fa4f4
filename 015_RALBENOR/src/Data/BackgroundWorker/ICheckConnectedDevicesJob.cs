/*
 * A background job that can also be asked to scan for connected devices, with cancellation.
 */
namespace RALBENOR.Data.BackgroundWorker;

public interface ICheckConnectedDevicesJob : IJob
{
    Task ScanAsync(CancellationToken cancellationToken);
}
