namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// A single colour channel and the fader that drives it.
/// </summary>
public sealed record ColorFaderInfo(
    Data.Fixtures.ChannelType ChannelType,
    IFaderRangeAttributeViewModel Fader)
{
    public string Name => ChannelType.ToString();
    public bool IsAvailable => Fader.IsAvailable;
}
