/*
 * Declares getters for fader classificators: a coarse and fine pair for each of red, green, blue,
 * cyan, magenta and yellow, and the same pair chosen by ChannelType. It also has single getters
 * chosen by channel type or AttributeCategory, and getters for RGB and CMY components, each
 * returning an IFaderClassificator.
 */
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.FaderClassificators;

/// <summary>
/// Hands out fader classificators (<see cref="FaderClassificatorFabric"/>).
/// </summary>
public interface IFaderClassificatorFabric
{
    IFaderClassificator GetCoarseRedClassificator();
    IFaderClassificator GetFineRedClassificator();
    IFaderClassificator GetCoarseGreenClassificator();
    IFaderClassificator GetFineGreenClassificator();
    IFaderClassificator GetCoarseBlueClassificator();
    IFaderClassificator GetFineBlueClassificator();
    IFaderClassificator GetCoarseCyanClassificator();
    IFaderClassificator GetFineCyanClassificator();
    IFaderClassificator GetCoarseMagentaClassificator();
    IFaderClassificator GetFineMagentaClassificator();
    IFaderClassificator GetCoarseYellowClassificator();
    IFaderClassificator GetFineYellowClassificator();
    IFaderClassificator GetCoarseChannelClassificator(ChannelType channelType);
    IFaderClassificator GetFineChannelClassificator(ChannelType channelType);
    /// <summary>
    /// Unlike the coarse and fine overloads just above, this getter takes a channel type without
    /// any coarse or fine split.
    /// </summary>
    IFaderClassificator GetChannelTypeClassificator(ChannelType channelType);
    IFaderClassificator GetCategoryClassificator(AttributeCategory category);
    IFaderClassificator GetRgbComponentClassificator();
    IFaderClassificator GetCmyComponentClassificator();
}
