using RALBENOR.Data.ViewModels;
namespace RALBENOR.Models.Universe
{
    /// <summary>Class SelectableDeviceOutputUniverseDescription.</summary>
    /// <seealso cref="SelectableItem{DeviceOutputUniverseDescription}" />
    public sealed class SelectableDeviceOutputUniverseDescription : SelectableItem<DeviceOutputUniverseDescription>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SelectableDeviceOutputUniverseDescription"/> class.
        /// </summary>
        public SelectableDeviceOutputUniverseDescription()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectableDeviceOutputUniverseDescription"/> class.
        /// </summary>
        /// <param name="item">The item.</param>
        public SelectableDeviceOutputUniverseDescription(DeviceOutputUniverseDescription item) : base(item)
        {
        }
    }
}
