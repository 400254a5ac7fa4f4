using System.Collections.Generic;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.DevicePatch;

namespace RALBENOR.Output.Adapters
{
    /// <summary>
    /// The single typed rule for an output adapter's connection to its device, and for which device
    /// owns a config entry's hardware connection.
    ///
    /// <see cref="IsBehindRalbenorHw"/> tells whether a device type signals its outputs through the HW
    /// boundary instead of connecting the hardware itself.
    ///
    /// <see cref="Owner"/> resolves ParentDeviceId: empty ⇒ the device is its own owner, unless its
    /// type is behind RALBENOR.Hw (then it is unowned, null); otherwise the parent device from the list,
    /// or null when the parent is not in the list.
    /// </summary>
    public static class OutputConnection
    {
        /// <summary>
        /// Devices of these types are reached through the HW boundary, so they never own a
        /// connection of their own.
        /// </summary>
        public static bool IsBehindRalbenorHw(DeviceType type) =>
            type is DeviceType.RALBENORDevice or DeviceType.EMUHW
                or DeviceType.ArtNetSingle or DeviceType.ArtNet41;

        /// <summary>The device that owns <paramref name="device"/>'s hardware connection; null when there is none.</summary>
        public static DeviceConfigState? Owner(DeviceConfigState device, IReadOnlyList<DeviceConfigState> devices)
        {
            // A device without a parent owns itself, unless its type is behind RALBENOR.Hw; then it has
            // no owner.
            if (device.ParentDeviceId.Length == 0) return IsBehindRalbenorHw(device.Type) ? null : device;
            foreach (var candidate in devices)
                if (candidate.DeviceId == device.ParentDeviceId) return candidate;
            return null;
        }
    }
}
