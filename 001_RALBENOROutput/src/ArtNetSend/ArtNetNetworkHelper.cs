using RALBENOR.Data.Models.Devices;
using RALBENOR.Utils;

namespace RALBENOR.Output.ArtNetSend
{
	public static class ArtNetNetworkHelper
	{
		/// <summary>
		/// Exposes every local network interface as an ArtNet input-device description for
		/// polling, named after the adapter and bound to the ArtNet port.
		/// </summary>
		public static IEnumerable<ArtNetDeviceDescription> GetArtNetInputDevices()
		{
			// Every interface is listed, including localhost, unlike the scan seeding, which skips
			// it.
			foreach (var nic in NetworkUtils.GetNetworkInterfaces ()) {
				// 0x1936 is 6454, the standard ArtNet UDP port.
				yield return new ArtNetDeviceDescription ($"{nic.Name}", nic.Name, nic.IpAddress, nic.NetworkMask) {
					Port = 0x1936,
				};
			}
		}
	}
}
