/*
 * Name, channel and channel-type descriptors produced by wheel discovery.
 */
namespace RALBENOR.ViewModels.Controls.FaderAttributes;

internal sealed record PrismWheelInfo(string WheelName, string ChannelName, Data.Fixtures.ChannelType SelectionChannelType, Data.Fixtures.ChannelType RotationChannelType);

internal sealed record GoboWheelInfo(string WheelName, string ChannelName, Data.Fixtures.ChannelType SelectionChannelType, Data.Fixtures.ChannelType SpeedChannelType, string? SpeedChannelName);
