using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

/// <summary>
/// Classifies a fader by comparing its resolved channel type and 8- or 16-bit form.
/// </summary>
/// <remarks>
/// A fader matches when the coarse variant of its resolved kind equals the base kind.
/// Fine matches require a fine variant kind or 16-bit metadata on a compatible resolved kind.
/// </remarks>
public sealed class FaderByChannelTypeAndResolutionClassificator : IFaderClassificator
{
    private readonly ChannelType channelType;
    private readonly bool matchFineChannels;

    /// <summary>
    /// Initializes the classificator for one channel type and resolution.
    /// </summary>
    /// <param name="channelType">The base channel type to match.</param>
    /// <param name="matchFineChannels">
    /// <see langword="true"/> to match 16-bit fine channels; otherwise <see langword="false"/> to match 8-bit channels.
    /// </param>
    public FaderByChannelTypeAndResolutionClassificator(ChannelType channelType, bool matchFineChannels)
    {
        this.channelType = channelType;
        this.matchFineChannels = matchFineChannels;
    }

    /// <summary>
    /// Gets the base channel type matched by this classificator.
    /// </summary>
    /// <value>The resolved <see cref="ChannelType"/> base used for matching.</value>
    public ChannelType ChannelType => this.channelType;

    /// <summary>
    /// Gets a value indicating whether the classificator matches 16-bit fine channels.
    /// </summary>
    /// <value>
    /// <see langword="true"/> to match 16-bit fine channels; <see langword="false"/> to match 8-bit coarse channels.
    /// </value>
    public bool MatchFineChannels => this.matchFineChannels;

    /// <summary>
    /// Determines whether a fader matches the configured channel type and resolution.
    /// </summary>
    /// <param name="fader">The fader view model to classify.</param>
    /// <returns>
    /// <see langword="true"/> when the fader matches <see cref="ChannelType"/> and the requested
    /// resolution; otherwise, <see langword="false"/>.
    /// </returns>
    /// <remarks>
    /// Matching compares semantic 8/16-bit variants via <see cref="ChannelTypeExtensions.CoarseVariant"/>.
    /// Faders whose type still resolves to an unknown kind never match.
    /// </remarks>
    public bool BelongsToThisClass(IFaderViewModel? fader)
    {
        DmxChannelConfigViewModel? config = fader?.Settings;
        if (config is null)
        {
            return false;
        }

        // The resolved type may come from the name parser, so a fader with no explicit type can
        // still match.
        ChannelType faderType = ResolveEffectiveType(fader!, config);
        if (faderType == ChannelType.Unknown)
        {
            return false;
        }

        // Coarse and fine variants both belong to their coarse base type.
        if (faderType.CoarseVariant() != this.ChannelType)
        {
            return false;
        }

        // A fader is fine when its type is a fine variant or its metadata marks it as 16-bit.
        bool isFineFader = faderType.IsFineVariant() || config.Metadata?.Is16BitFine == true;
        // Each fader matches exactly one of the Coarse and Fine classificators for its base type.
        return this.MatchFineChannels == isFineFader;
    }

    /// <summary>
    /// Resolves the most reliable fader type using semantic and DMX metadata.
    /// </summary>
    /// <param name="fader">Source fader.</param>
    /// <param name="config">Source DMX channel config.</param>
    /// <returns>Resolved channel type, or <see cref="ChannelType.Unknown"/>.</returns>
    private static ChannelType ResolveEffectiveType(IFaderViewModel fader, DmxChannelConfigViewModel config)
    {
        // ---------- Priority 1: config.ChannelType ----------
        ChannelType resolved = config.ChannelType;
        // Generic RGB, CMY and beam types describe a whole group rather than one component, so
        // they fall through to the next source.
        if (resolved != ChannelType.Unknown && !IsStructuralColorType(resolved))
        {
            return resolved;
        }

        // ---------- Priority 2: metadata.ChannelType ----------
        ChannelType fromMetadata = config.Metadata?.ChannelType ?? ChannelType.Unknown;
        if (fromMetadata != ChannelType.Unknown && !IsStructuralColorType(fromMetadata))
        {
            return fromMetadata;
        }

        // ---------- Priority 3: parser on name, then on the mapping name ----------
        // The parser result is accepted as is, structural types included;
        // structural exclusion applies only to priorities 1 and 2.
        foreach (string? channelName in new[] { config.Name, fader?.MappingName })
        {
            if (!string.IsNullOrEmpty(channelName))
            {
                // No fixture name is passed, so the parser sees only the channel name.
                ChannelType fromParser = ChannelTypeParser.Parse(typeName: null, channelName!);
                if (fromParser != ChannelType.Unknown)
                {
                    return fromParser;
                }
            }
        }

        return ChannelType.Unknown;
    }

    private static bool IsStructuralColorType(ChannelType type) => type
        is ChannelType.RgbGeneric
        or ChannelType.CmyGeneric
        or ChannelType.BeamGeneric;

    /// <summary>
    /// Creates a classificator for a coarse, 8-bit channel type.
    /// </summary>
    /// <param name="channelType">The base channel type to match.</param>
    /// <returns>A new <see cref="FaderByChannelTypeAndResolutionClassificator"/> matching coarse (8-bit) channels.</returns>
    public static FaderByChannelTypeAndResolutionClassificator Coarse(ChannelType channelType) => new(channelType, matchFineChannels: false);

    /// <summary>
    /// Creates a classificator for a fine, 16-bit channel type.
    /// </summary>
    /// <param name="channelType">The base channel type to match.</param>
    /// <returns>A new <see cref="FaderByChannelTypeAndResolutionClassificator"/> matching fine (16-bit) channels.</returns>
    public static FaderByChannelTypeAndResolutionClassificator Fine(ChannelType channelType) => new(channelType, matchFineChannels: true);
}
