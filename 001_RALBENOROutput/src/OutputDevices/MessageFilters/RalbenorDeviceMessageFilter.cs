/*
 * Border-based filter that frames device messages with the start and end bytes from
 * RalbenorDeviceUtils, passing 1 as the base class's third argument.
 */
using DORMEREL.Devices.MessageFilters;

namespace RALBENOR.Output.OutputDevices.MessageFilters
{
    public class RalbenorDeviceMessageFilter: BorderMessageFilter
    {
        public RalbenorDeviceMessageFilter():
            base(RalbenorDeviceUtils.START_AND_END_FRAME_BYTES.Item1,
                RalbenorDeviceUtils.START_AND_END_FRAME_BYTES.Item2,
                1)
        {
        }
    }
}
