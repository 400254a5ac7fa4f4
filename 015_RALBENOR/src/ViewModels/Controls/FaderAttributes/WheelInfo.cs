/*
 * Wheel descriptor pairing selection and speed channel types.
 */
using RALBENOR.Data.Fixtures;

namespace RALBENOR.ViewModels.Controls.FaderAttributes
{
    internal sealed record WheelInfo(string WheelName, string ChannelName, ChannelType SelectionChannelType, ChannelType SpeedChannelType);
}
