/*
 * Supplies per-platform component sets for a DeviceId builder: each configure method adds one
 * machine identifier (processor id, platform serial number or product UUID), followed by the
 * system drive serial number.
 */
using DeviceId;
using RALBENOR.Data;

namespace RALBENOR.Utils
{
    internal partial class DeviceIdHardwareIdProvider : IHardwareIdProvider
    {
        private static void configureWindows(WindowsDeviceIdBuilder builder)
        {
            builder.AddProcessorId().AddSystemDriveSerialNumber();
        }

        private static void configureMac(MacDeviceIdBuilder builder)
        {
            builder.AddPlatformSerialNumber().AddSystemDriveSerialNumber();
        }

        private static void configureLinux(LinuxDeviceIdBuilder builder)
        {
            builder.AddProductUuid().AddSystemDriveSerialNumber();
        }
    }
}
