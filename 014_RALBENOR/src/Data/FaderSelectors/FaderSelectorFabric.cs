using RALBENOR.Data.FaderClassificators;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.FaderSelectors;

/// <summary>
/// Fabric that owns an <see cref="IFaderClassificatorFabric"/> and produces
/// <see cref="IFaderSelector"/> instances from it. Single entry point for
/// converting classificators into selectors.
/// </summary>
public sealed class FaderSelectorFabric : IFaderSelectorFabric
{
    private readonly IFaderClassificatorFabric classificatorFabric;

    /// <summary>
    /// Initializes a new instance of the <see cref="FaderSelectorFabric"/> class.
    /// </summary>
    /// <param name="classificatorFabric">The classificator fabric to delegate to.</param>
    public FaderSelectorFabric(IFaderClassificatorFabric classificatorFabric)
    {
        // The fabric is checked once here so the builder methods never need to null-check it.
        CommunityToolkit.Diagnostics.Guard.IsNotNull(classificatorFabric);
        this.classificatorFabric = classificatorFabric;
    }

    private IFaderClassificatorFabric ClassificatorFabric => classificatorFabric;

    /// <summary>
    /// Builds a selector that returns all faders matching the given classificator.
    /// </summary>
    public IFaderSelector GetFaderOfClassSelector(IFaderClassificator classificator)
    {
        // Callers passing a built-in classificator get this check twice, since the selector
        // constructor guards as well.
        CommunityToolkit.Diagnostics.Guard.IsNotNull(classificator);
        return new FaderOfClassSelector(classificator);
    }

    /// <summary>
    /// Builds a selector for faders whose channel type exactly matches the given type.
    /// </summary>
    public IFaderSelector GetFaderByChannelTypeSelector(ChannelType channelType)
    {
        var classificator = new FaderByChannelTypeClassificator(channelType);
        return GetFaderOfClassSelector(classificator);
    }

    /// <summary>
    /// Builds a selector for faders that belong to the given attribute category.
    /// </summary>
    public IFaderSelector GetFaderByCategorySelector(AttributeCategory category)
    {
        var classificator = new FaderByCategoryClassificator(category);
        return GetFaderOfClassSelector(classificator);
    }

    /// <summary>
    /// Builds a selector for faders whose <c>MappingName</c> matches the given channel name.
    /// </summary>
    public IFaderSelector GetFaderByChannelNameSelector(string channelName)
    {
        var classificator = new FaderByChannelNameClassificator(channelName);
        return GetFaderOfClassSelector(classificator);
    }

    /// <summary>
    /// Builds a selector for Beam-category faders whose display name is the configured name or configured name + " Fine".
    /// </summary>
    public IFaderSelector GetFaderByBeamChannelNameSelector(string channelName)
    {
        var classificator = new FaderByBeamChannelNameClassificator(channelName);
        return GetFaderOfClassSelector(classificator);
    }

    /// <summary>
    /// Builds a selector for faders that are part of a per-fixture RGB group.
    /// </summary>
    public IFaderSelector GetRgbComponentSelector()
    {
        var classificator = new RgbComponentClassificator();
        return GetFaderOfClassSelector(classificator);
    }

    /// <summary>
    /// Builds a selector for faders that are part of a per-fixture CMY group.
    /// </summary>
    public IFaderSelector GetCmyComponentSelector()
    {
        var classificator = new CmyComponentClassificator();
        return GetFaderOfClassSelector(classificator);
    }

    /// <summary>
    /// Builds a selector for the coarse (8-bit) fader of the given color channel type.
    /// </summary>
    public IFaderSelector GetCoarseChannelSelector(ChannelType channelType)
    {
        // Coarse and Fine build different classificators for the same channel type, so the two
        // selectors pick disjoint faders of one colour.
        var classificator = FaderByChannelTypeAndResolutionClassificator.Coarse(channelType);
        return GetFaderOfClassSelector(classificator);
    }

    /// <summary>
    /// Builds a selector for the fine (16-bit) fader of the given color channel type.
    /// </summary>
    public IFaderSelector GetFineChannelSelector(ChannelType channelType)
    {
        var classificator = FaderByChannelTypeAndResolutionClassificator.Fine(channelType);
        return GetFaderOfClassSelector(classificator);
    }

    /// <summary>
    /// Builds a selector for the per-fixture dimmer intensity fader.
    /// </summary>
    public IFaderSelector GetDimmerIntensitySelector() => GetFaderByChannelTypeSelector(ChannelType.Dimmer);

    /// <summary>
    /// Builds a selector for the per-fixture strobe fader.
    /// </summary>
    public IFaderSelector GetStrobeSelector() => GetFaderByChannelTypeSelector(ChannelType.Shutter);

    /// <summary>
    /// Builds a selector for faders whose master controls are enabled, so they track fader master changes.
    /// </summary>
    public IFaderSelector GetMasterControllerFadersSelector()
    {
        // Each call builds a new classificator and selector, so results are not shared between
        // callers.
        var classificator = new MasterControlledFader();
        return GetFaderOfClassSelector(classificator);
    }

    /// <summary>
    /// Builds a selector for the coarse Red channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetRedCoarseSelector() => GetCoarseChannelSelector(ChannelType.Red);

    /// <summary>
    /// Builds a selector for the fine Red channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetRedFineSelector() => GetFineChannelSelector(ChannelType.Red);

    /// <summary>
    /// Builds a selector for the coarse Green channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetGreenCoarseSelector() => GetCoarseChannelSelector(ChannelType.Green);

    /// <summary>
    /// Builds a selector for the fine Green channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetGreenFineSelector() => GetFineChannelSelector(ChannelType.Green);

    /// <summary>
    /// Builds a selector for the coarse Blue channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetBlueCoarseSelector() => GetCoarseChannelSelector(ChannelType.Blue);

    /// <summary>
    /// Builds a selector for the fine Blue channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetBlueFineSelector() => GetFineChannelSelector(ChannelType.Blue);

    /// <summary>
    /// Builds a selector for the coarse Cyan channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetCyanCoarseSelector() => GetCoarseChannelSelector(ChannelType.Cyan);

    /// <summary>
    /// Builds a selector for the fine Cyan channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetCyanFineSelector() => GetFineChannelSelector(ChannelType.Cyan);

    /// <summary>
    /// Builds a selector for the coarse Magenta channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetMagentaCoarseSelector() => GetCoarseChannelSelector(ChannelType.Magenta);

    /// <summary>
    /// Builds a selector for the fine Magenta channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetMagentaFineSelector() => GetFineChannelSelector(ChannelType.Magenta);

    /// <summary>
    /// Builds a selector for the coarse Yellow channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetYellowCoarseSelector() => GetCoarseChannelSelector(ChannelType.Yellow);

    /// <summary>
    /// Builds a selector for the fine Yellow channel fader. Convenience wrapper.
    /// </summary>
    public IFaderSelector GetYellowFineSelector() => GetFineChannelSelector(ChannelType.Yellow);
}
