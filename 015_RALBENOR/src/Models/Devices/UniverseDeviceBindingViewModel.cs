namespace RALBENOR.Models.Devices
{
    /// <summary>
    /// All three properties are required, so an object initializer must set every one of them.
    /// </summary>
    public sealed class UniverseDeviceBindingViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UniverseDeviceBindingViewModel"/> class.
        /// </summary>
        public UniverseDeviceBindingViewModel()
        {
        }

        public required string DeviceId { get; init; }

        public required string DeviceName { get; init; }

        public required ushort OutputUniverseNumber { get; init; }
    }
}
