/*
 * Fills an output config for a RALBENOR device. It marks the config configurable and queries the
 * device's hardware info. It then uses the device's MAC address as the config's serial number.
 * When the device checker recognises the config as Art-Net, the checker updates its Art-Net
 * settings from the device. Both constructor arguments are required and throw
 * ArgumentNullException when null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data;

namespace RALBENOR.Output.OutputDevices
{
    public sealed class RalbenorDeviceOutputConfigCreator : IOutputConfigCreator
    {
        public RalbenorDeviceOutputConfigCreator(IRalbenorDevice ralbenor, IOutputDeviceChecker deviceChecker)
        {
            Ralbenor = ralbenor ?? throw new ArgumentNullException(nameof(ralbenor));
            DeviceChecker = deviceChecker ?? throw new ArgumentNullException(nameof(deviceChecker));
        }

        private IRalbenorDevice Ralbenor { get; }
        private IOutputDeviceChecker DeviceChecker { get; }

        public async Task CreateConfigAsync(OutputConfig config, IOutputDeviceLocker deviceLocker,
                                            CancellationToken cancellationToken)
        {
            config.IsConfigurable = true;

            // MacAddress is read only after this query has been awaited, so the serial number
            // comes from the reply to it.
            await Ralbenor.QueryHwInfoAsync(cancellationToken).ConfigureAwait(false);
            config.SerialNumber = Ralbenor.MacAddress;

            if (DeviceChecker.IsArtNetConfig(config))
            {
                DeviceChecker.UpdateArtNetConfig(config, Ralbenor);
            }
        }
    }
}
