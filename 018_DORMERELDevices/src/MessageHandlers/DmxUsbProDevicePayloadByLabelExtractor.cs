/*
 * Extracts DMX USB Pro payloads the same way as its base extractor, but with a message filter that
 * the given device fabric builds from one label byte.
 */
using DORMEREL.Devices.Data;
using DORMEREL.Devices.Exceptions;
using DORMEREL.Devices.MessageFilters;

namespace DORMEREL.Devices.MessageHandlers;

public sealed class DmxUsbProDevicePayloadByLabelExtractor : DmxUsbProDevicePayloadExtractor
{
    public DmxUsbProDevicePayloadByLabelExtractor(IDeviceFabric deviceFabric, byte label) : base(deviceFabric.CreateDmxUsbProLabelFilter(label))
    {
    }

    public override void HandleMessage(byte[] message)
    {
        base.HandleMessage(message);
        return;
    }
}
