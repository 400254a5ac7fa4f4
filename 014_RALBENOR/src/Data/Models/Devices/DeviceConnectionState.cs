/*
 * Device link state: connected, disconnected, or permanent.
 */
namespace RALBENOR.Data.Models.Devices;

public enum DeviceConnectionState
{
    Connected,
    Disconnected,
    Permanent
}
