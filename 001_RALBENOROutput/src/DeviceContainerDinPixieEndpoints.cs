/*
 * Adapts the device container to the DinPixie endpoints interface: each call hands one USB address
 * to the container, wrapped in an endpoint description for the device lookup and passed as is for
 * the locker lookup.
 */
using RALBENOR.Data.Logger;
using RALBENOR.Output.OutputDevices;
using RALBENOR.Output.ProManaged.DinPixie.Firmware;

namespace RALBENOR.Output;

internal sealed class DeviceContainerDinPixieEndpoints : IDinPixieEndpoints
{
    private readonly DeviceContainer _container;
    private readonly IRalbenorLogger _logger;

    public DeviceContainerDinPixieEndpoints(DeviceContainer container, IRalbenorLogger logger)
    {
        _container = container ?? throw new ArgumentNullException(nameof(container));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// A new endpoint description is built on every call, and the stored logger goes along with
    /// each lookup.
    /// </summary>
    public IConnectedDevice Device(string address) => _container.GetConnectedDevice(new DeviceEndpointDescription(address), _logger);

    public IOutputDeviceLocker Locker(string address) => _container.GetOutputDeviceLocker(address);
}
