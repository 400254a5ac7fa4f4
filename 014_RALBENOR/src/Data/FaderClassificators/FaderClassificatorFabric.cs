using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

/// <summary>
/// Provides factory methods for creating fader classificators.
/// </summary>
/// <remarks>
/// Each method returns an <see cref="IFaderClassificator"/> that determines whether
/// a fader belongs to a specific group (colour component, channel type, category,
/// or RGB/CMY component).
/// </remarks>
public sealed class FaderClassificatorFabric : IFaderClassificatorFabric
{
    /// <summary>Returns a classificator for coarse (8-bit) red component faders.</summary>
    /// <returns>Classifier for coarse red faders.</returns>
    public IFaderClassificator GetCoarseRedClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Coarse(ChannelType.Red);

    /// <summary>Returns a classificator for fine (16-bit) red component faders.</summary>
    /// <returns>Classifier for fine red faders.</returns>
    public IFaderClassificator GetFineRedClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Fine(ChannelType.Red);

    /// <summary>Returns a classificator for coarse (8-bit) green component faders.</summary>
    /// <returns>Classifier for coarse green faders.</returns>
    public IFaderClassificator GetCoarseGreenClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Coarse(ChannelType.Green);

    /// <summary>Returns a classificator for fine (16-bit) green component faders.</summary>
    /// <returns>Classifier for fine green faders.</returns>
    public IFaderClassificator GetFineGreenClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Fine(ChannelType.Green);

    /// <summary>Returns a classificator for coarse (8-bit) blue component faders.</summary>
    /// <returns>Classifier for coarse blue faders.</returns>
    public IFaderClassificator GetCoarseBlueClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Coarse(ChannelType.Blue);

    /// <summary>Returns a classificator for fine (16-bit) blue component faders.</summary>
    /// <returns>Classifier for fine blue faders.</returns>
    public IFaderClassificator GetFineBlueClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Fine(ChannelType.Blue);

    /// <summary>Returns a classificator for coarse (8-bit) cyan component faders.</summary>
    /// <returns>Classifier for coarse cyan faders.</returns>
    public IFaderClassificator GetCoarseCyanClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Coarse(ChannelType.Cyan);

    /// <summary>Returns a classificator for fine (16-bit) cyan component faders.</summary>
    /// <returns>Classifier for fine cyan faders.</returns>
    public IFaderClassificator GetFineCyanClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Fine(ChannelType.Cyan);

    /// <summary>Returns a classificator for coarse (8-bit) magenta component faders.</summary>
    /// <returns>Classifier for coarse magenta faders.</returns>
    public IFaderClassificator GetCoarseMagentaClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Coarse(ChannelType.Magenta);

    /// <summary>Returns a classificator for fine (16-bit) magenta component faders.</summary>
    /// <returns>Classifier for fine magenta faders.</returns>
    public IFaderClassificator GetFineMagentaClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Fine(ChannelType.Magenta);

    /// <summary>Returns a classificator for coarse (8-bit) yellow component faders.</summary>
    /// <returns>Classifier for coarse yellow faders.</returns>
    public IFaderClassificator GetCoarseYellowClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Coarse(ChannelType.Yellow);

    /// <summary>Returns a classificator for fine (16-bit) yellow component faders.</summary>
    /// <returns>Classifier for fine yellow faders.</returns>
    public IFaderClassificator GetFineYellowClassificator() =>
        FaderByChannelTypeAndResolutionClassificator.Fine(ChannelType.Yellow);

    /// <summary>Returns a classificator for coarse (8-bit) faders of any channel type.</summary>
    /// <param name="channelType">The channel type to classify.</param>
    /// <returns>Classifier for coarse faders of the given channel type.</returns>
    public IFaderClassificator GetCoarseChannelClassificator(ChannelType channelType) =>
        FaderByChannelTypeAndResolutionClassificator.Coarse(channelType);

    /// <summary>Returns a classificator for fine (16-bit) faders of any channel type.</summary>
    /// <param name="channelType">The channel type to classify.</param>
    /// <returns>Classifier for fine faders of the given channel type.</returns>
    public IFaderClassificator GetFineChannelClassificator(ChannelType channelType) =>
        FaderByChannelTypeAndResolutionClassificator.Fine(channelType);

    /// <summary>Returns a classificator matching any fader with the given channel type.</summary>
    /// <param name="channelType">The channel type to classify.</param>
    /// <returns>Classifier for the given channel type (fine or coarse).</returns>
    public IFaderClassificator GetChannelTypeClassificator(ChannelType channelType) => new FaderByChannelTypeClassificator(channelType);

    /// <summary>Returns a classificator that matches any fader in the given category.</summary>
    /// <param name="category">The attribute category to classify.</param>
    /// <returns>Classifier for faders in the given category.</returns>
    public IFaderClassificator GetCategoryClassificator(AttributeCategory category) =>
        new FaderByCategoryClassificator(category);

    /// <summary>Returns a classificator for RGB colour-component master candidates.</summary>
    /// <returns>Classifier for RGB colour component faders.</returns>
    public IFaderClassificator GetRgbComponentClassificator() => new RgbComponentClassificator();

    /// <summary>Returns a classificator for CMY colour-component master candidates.</summary>
    /// <returns>Classifier for CMY colour component faders.</returns>
    public IFaderClassificator GetCmyComponentClassificator() => new CmyComponentClassificator();
}
