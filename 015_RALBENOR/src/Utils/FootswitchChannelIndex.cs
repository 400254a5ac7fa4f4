namespace RALBENOR.Utils;

/// <summary>
/// The footswitch channels a <see cref="RALBENOR.Data.Footswitch.FootswitchConfig.ChannelIndex"/>
/// can name; the footswitch service supports these two and no other.
/// </summary>
public static class FootswitchChannelIndex
{
    public const int ChannelA = 0;
    public const int ChannelB = 1;
}
