/*
 * Handles raw data together with the endpoint description it came from.
 */
namespace DORMEREL.Devices.MessageHandlers;

public interface ISourceMessageHandler
{
    void Handle(IDeviceEndpointDescription source, byte[] data);
}
