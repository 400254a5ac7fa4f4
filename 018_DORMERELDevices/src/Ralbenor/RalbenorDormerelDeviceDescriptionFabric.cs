/*
 * Lazily parses a count-prefixed list of device descriptions. The first byte says how many records
 * follow. Each record's first byte picks the concrete description, which parses itself and reports
 * the bytes it used so the cursor can move on.
 */
using CommunityToolkit.Diagnostics;

namespace DORMEREL.Devices.Ralbenor
{
    public sealed class RalbenorDormerelDeviceDescriptionFabric : IRalbenorDormerelDeviceDescriptionFabric
    {
        public IEnumerable<IRalbenorDormerelDeviceDescription> Create (byte[] data)
        {
            // Because the method is an iterator, this check and every exception below fire only
            // once enumeration starts.
            Guard.HasSizeGreaterThan (data, 0);
            var count = data[0];
            var i = 1;

            for (var n = (byte)0; n < count; n++)
            {
                if (i >= data.Length)
                {
                    throw new InvalidOperationException ("Unexpected end of device descriptions data.");
                }

                var type = (RalbenorDormerelDeviceTypes)data[i];

                IRalbenorDormerelDeviceDescription device = type switch
                {
                    RalbenorDormerelDeviceTypes.ODE => new RalbenorOdeDeviceDescription (),
                    RalbenorDormerelDeviceTypes.OCTO => new RalbenorOctoDeviceDescription (),
                    RalbenorDormerelDeviceTypes.PixelatorMini => new RalbenorPixelatorMiniDeviceDescription (),
                    _ => throw new InvalidOperationException ($"Invalid device type: {type}")
                };

                var dataForSerialization = data[i..];
                // The count includes the type byte, which FromBytes reads itself: an OCTO record
                // with one universe on port 1 and none on port 2 uses 13 bytes, moving i from 1 to
                // 14.
                var delta = device.FromBytes (dataForSerialization);
                i += (int)delta;
                yield return device;
            }
        }
    }
}
