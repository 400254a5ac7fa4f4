#pragma warning disable
namespace RALBENOR.Data.Models.Devices
{
    using System;

    public record DmxInputDeviceDescription : IDeviceDescription
    {
        public DmxInputDeviceDescription(OutputConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            Config = config;
            Name = Config.Name;
            SerialNumber = Config.SerialNumber;
            DeviceName = Config.DeviceName;
        }

        public string Name { get; init; }

        public OutputConfig Config { get; init; }

        public string SerialNumber { get; init; }

        public string DeviceName { get; init; }
    }
}
