/*
 * Builds the output configuration for one device. A pro-managed device is classified first, and if
 * it is a ShowtechBelt2 it gets no configuration at all. Every other device, including any that is
 * not pro-managed, has the config initialised against it with the supplied locker.
 */
using RALBENOR.Data;
using RALBENOR.Output.ProManaged;

namespace RALBENOR.Output.OutputDevices;

public sealed class DmxDevicesOutputConfigCreator : IOutputConfigCreator
{
    private readonly IOutputDeviceClassificator _outputDeviceClassificator;
    private readonly IOutputDevice _outputDevice;
    private readonly IOutputHub _outputHub;

    private IOutputDeviceClassificator OutputDeviceClassificator => _outputDeviceClassificator;

    public IOutputDevice OutputDevice => _outputDevice;

    private IOutputHub OutputHub => _outputHub;

    public DmxDevicesOutputConfigCreator(
        IOutputDeviceClassificator outputDeviceClassificator,
        IOutputDevice outputDevice,
        IOutputHub outputHub)
    {
        _outputDeviceClassificator = outputDeviceClassificator ?? throw new ArgumentNullException(nameof(outputDeviceClassificator));
        _outputDevice = outputDevice ?? throw new ArgumentNullException(nameof(outputDevice));
        _outputHub = outputHub ?? throw new ArgumentNullException(nameof(outputHub));
    }

    public async Task CreateConfigAsync(OutputConfig config, IOutputDeviceLocker deviceLocker, CancellationToken cancellationToken)
    {
        // Only pro-managed devices are classified; any other device goes straight to InitialAsync.
        if (OutputDevice is IProManagedDevice proManagedOutputDevice)
        {
            // Classification gets the same locker that InitialAsync later receives, but not the
            // cancellation token.
            var deviceType = await OutputDeviceClassificator.GetOutputDeviceType(proManagedOutputDevice, deviceLocker).ConfigureAwait(false);
            // This double negation reads as "return when the type is ShowtechBelt2". The config is
            // left untouched and the caller gets no exception or signal.
            if (!IsNotShowtechBelt2(deviceType))
                return;
        }
        await config.InitialAsync(OutputDevice, deviceLocker, cancellationToken).ConfigureAwait(false);
    }

    private static bool IsNotShowtechBelt2(DeviceType deviceType)
    {
        return deviceType is not DeviceType.ShowtechBelt2;
    }
}
