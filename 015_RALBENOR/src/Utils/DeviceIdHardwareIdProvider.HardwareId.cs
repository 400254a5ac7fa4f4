using DeviceId;
using RALBENOR.Data;

namespace RALBENOR.Utils
{
    /// <summary>
    /// The machine's hardware id from the DeviceId components each platform's configure method
    /// adds. HardwareIdProvider wraps it with the persisted fallback.
    /// </summary>
    internal partial class DeviceIdHardwareIdProvider
    {
        public string GetHardwareId()
        {
            return new DeviceIdBuilder()
                .OnWindows(configureWindows)
                .OnMac(configureMac)
                .OnLinux(configureLinux)
                .ToString();
        }
    }
}
