namespace DORMEREL.Devices;

/// <summary>
/// Names the endpoint a device is reached at (a port name, an FTDI serial number or an
/// address:port); devices and their handlers are keyed by it.
/// </summary>
public interface IDeviceEndpointDescription
{
    string Endpoint { get; }
}
