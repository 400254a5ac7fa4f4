using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

/// <summary>
/// Fader classifier for a channel type family such as
/// <see cref="ChannelType.Red"/>, <see cref="ChannelType.Green"/>, and
/// <see cref="ChannelType.Blue"/>.
/// </summary>
/// <remarks>
/// <para>
/// A fader belongs to the family when its resolved channel type equals the
/// configured type or its coarse variant does.
/// </para>
/// <para>
/// Semantic tiers intentionally ignore width and fine-channel metadata.
/// Callers that need fader construction should use members such as
/// <see cref="IFaderClassificatorFabric.GetCoarseChannelClassificator"/>,
/// <see cref="IFaderClassificatorFabric.GetFineChannelClassificator"/>, or
/// <see cref="IFaderClassificatorFabric.GetChannelTypeClassificator"/>.
/// </para>
/// </remarks>
public sealed class FaderByChannelTypeClassificator : IFaderClassificator
{
    private readonly ChannelType channelType;

    /// <summary>
    /// Initializes the classificator for one channel type.
    /// </summary>
    /// <param name="channelType">The <see cref="ChannelType"/> to filter on (for example, <see cref="ChannelType.Red"/> or <see cref="ChannelType.Blue"/>).</param>
    public FaderByChannelTypeClassificator(ChannelType channelType)
    {
        this.channelType = channelType;
    }

    /// <summary>
    /// Gets the configured channel type.
    /// </summary>
    /// <value>The <see cref="ChannelType"/> used as the classification filter.</value>
    public ChannelType ChannelType => this.channelType;

    /// <summary>
    /// Determines whether a fader matches the configured channel type.
    /// </summary>
    /// <param name="fader">The fader view model to classify.</param>
    /// <returns>
    ///   <see langword="true"/> when the fader's resolved <see cref="ChannelType"/> or its coarse variant equals the configured value; otherwise, <see langword="false"/>.
    /// </returns>
    /// <remarks>
    /// Inspects the fader's <see cref="DmxChannelConfigViewModel.ChannelType"/> first, then its metadata,
    /// falling back to <see cref="ChannelTypeParser.Parse(string, string)"/> on the channel name
    /// and then on the fader's mapping name.
    /// </remarks>
    public bool BelongsToThisClass(IFaderViewModel? fader)
    {
        DmxChannelConfigViewModel? config = fader?.Settings;
        if (config is null)
        {
            return false;
        }

        // Path 1: explicit channel type on the config. Compare semantically so a
        // generated 8/16-bit variant still belongs to its coarse channel family.
        ChannelType faderType = config.ChannelType;
        // The first source with a usable type decides the result, so a mismatching config type is
        // never overridden by metadata or the name.
        if (faderType != ChannelType.Unknown && !IsStructuralColorType(faderType))
        {
            return FaderChannelTypeMatches(faderType, this.ChannelType);
        }

        // Path 2: metadata.ChannelType.
        ChannelType fromMetadata = config.Metadata?.ChannelType ?? ChannelType.Unknown;
        if (fromMetadata != ChannelType.Unknown && !IsStructuralColorType(fromMetadata))
        {
            return FaderChannelTypeMatches(fromMetadata, this.ChannelType);
        }

        // Path 3: fall back to the parser when the config didn't carry a type.
        string? channelName = config.Name;
        if (!string.IsNullOrEmpty(channelName))
        {
            ChannelType inferredType = ChannelTypeParser.Parse(typeName: null, channelName!);
            if (inferredType != ChannelType.Unknown)
            {
                // Width is ignored here, so coarse and fine variants of the configured type both
                // match.
                return FaderChannelTypeMatches(inferredType, this.ChannelType);
            }
        }

        // Path 4: parse the fader's mapping name when it differs from the channel name.
        string? mappingName = fader?.MappingName;
        // Skipping an identical mapping name avoids parsing the same string twice; it is reached
        // only when the channel name gave no type.
        if (!string.IsNullOrEmpty(mappingName) && mappingName != channelName)
        {
            ChannelType inferredMappingType = ChannelTypeParser.Parse(typeName: null, mappingName!);
            if (inferredMappingType != ChannelType.Unknown)
            {
                return FaderChannelTypeMatches(inferredMappingType, this.ChannelType);
            }
        }

        return false;
    }

    /// <summary>
    /// This duplicates the resolution classificator's check; both lists must stay in step so the
    /// two classificators resolve types the same way.
    /// </summary>
    private static bool IsStructuralColorType(ChannelType type) => type
        is ChannelType.RgbGeneric
        or ChannelType.CmyGeneric
        or ChannelType.BeamGeneric;

    /// <summary>
    /// A fader type matches when it equals the requested type or its coarse variant does.
    /// </summary>
    private static bool FaderChannelTypeMatches(ChannelType faderChannelType, ChannelType requestedChannelType)
        => faderChannelType == requestedChannelType
            || faderChannelType.CoarseVariant() == requestedChannelType;
}
