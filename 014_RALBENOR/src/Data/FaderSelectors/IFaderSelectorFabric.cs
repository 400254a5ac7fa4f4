/*
 * Declares a factory contract that hands out IFaderSelector instances, each picking faders by one
 * criterion. Some selectors are fixed, such as the dimmer, strobe, master-controller and
 * per-colour ones. Others are built from an argument: a channel type, an attribute category, a
 * channel name or an IFaderClassificator.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.FaderClassificators;

namespace RALBENOR.Data.FaderSelectors
{
    public interface IFaderSelectorFabric
    {
        /// <summary>
        /// Parameterised by ChannelType, like the coarse and fine selectors further down.
        /// </summary>
        IFaderSelector GetFaderByChannelTypeSelector(ChannelType channelType);

        IFaderSelector GetFaderByCategorySelector(AttributeCategory category);
        
        IFaderSelector GetFaderByChannelNameSelector(string channelName);

        IFaderSelector GetFaderByBeamChannelNameSelector(string channelName);

        IFaderSelector GetRgbComponentSelector();

        IFaderSelector GetCmyComponentSelector();

        /// <summary>
        /// Coarse and fine selectors come in pairs that take the same ChannelType argument.
        /// </summary>
        IFaderSelector GetCoarseChannelSelector(ChannelType channelType);

        IFaderSelector GetFineChannelSelector(ChannelType channelType);

        IFaderSelector GetDimmerIntensitySelector();

        IFaderSelector GetStrobeSelector();

        IFaderSelector GetMasterControllerFadersSelector();

        /// <summary>
        /// Each colour has a coarse and a fine getter, with separate RGB and CMY sets.
        /// </summary>
        IFaderSelector GetRedCoarseSelector();

        IFaderSelector GetRedFineSelector();

        IFaderSelector GetGreenCoarseSelector();

        IFaderSelector GetGreenFineSelector();

        IFaderSelector GetBlueCoarseSelector();

        IFaderSelector GetBlueFineSelector();

        IFaderSelector GetCyanCoarseSelector();

        IFaderSelector GetCyanFineSelector();

        IFaderSelector GetMagentaCoarseSelector();

        IFaderSelector GetMagentaFineSelector();

        IFaderSelector GetYellowCoarseSelector();

        IFaderSelector GetYellowFineSelector();

        /// <summary>
        /// The only getter taking an IFaderClassificator, so the classificator decides which faders
        /// match.
        /// </summary>
        IFaderSelector GetFaderOfClassSelector(IFaderClassificator classificator);
    }
}
