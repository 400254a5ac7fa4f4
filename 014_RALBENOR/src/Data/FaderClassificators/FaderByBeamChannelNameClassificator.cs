/*
 * Decides whether a fader is a beam channel with a given base name. A channel type is resolved
 * first, from the settings type, then the metadata type, then by parsing the settings name and the
 * mapping name. Fine types are reduced to coarse, and the result must fall in the Beam category.
 * Only then are the display name and the mapping name compared with the base name, ignoring case,
 * with an optional " Fine" suffix.
 */
using RALBENOR.Data.Fixtures;
using RALBENOR.ViewModels.Show;

namespace RALBENOR.Data.FaderClassificators;

/// <summary>
/// Classificator for faders that belong to a Beam-category channel group.
/// It matches the base channel name and its paired "<c> Fine</c>" channel name.
/// </summary>
public sealed class FaderByBeamChannelNameClassificator : IFaderClassificator
{
    private readonly string channelName;

    /// <summary>
    /// Initializes a new instance of the <see cref="FaderByBeamChannelNameClassificator"/> class.
    /// </summary>
    /// <param name="channelName">The base channel name to look for.</param>
    public FaderByBeamChannelNameClassificator(string channelName)
    {
        // A null name throws here, so matchesChannelName can use ChannelName without further
        // checks.
        this.channelName = channelName ?? throw new ArgumentNullException(nameof(channelName));
    }

    /// <summary>
    /// Gets the base channel name used for classification.
    /// </summary>
    public string ChannelName => channelName;

    /// <summary>
    /// Returns true when the fader belongs to a Beam channel and its display name is <see cref="ChannelName"/>
    /// or <see cref="ChannelName"/> followed by " Fine".
    /// </summary>
    public bool BelongsToThisClass(IFaderViewModel fader)
    {
        // The type check runs before any name test, so a non-beam fader is rejected even if its
        // name matches.
        if (GetBeamClassificationType(fader) == ChannelType.Unknown)
        {
            return false;
        }

        var displayName = fader?.Settings?.Name;
        if (!string.IsNullOrEmpty(displayName) && matchesChannelName(displayName))
        {
            return true;
        }

        // The mapping name is tried only when the display name is empty or does not match.
        var mappingName = fader?.MappingName;
        if (!string.IsNullOrEmpty(mappingName) && matchesChannelName(mappingName))
        {
            return true;
        }

        return false;
    }

    private bool matchesChannelName(string displayName)
    {
        if (displayName.Equals(ChannelName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // With ChannelName "Zoom" (4 characters), "zoom fine" passes because its length is 9 = 4 +
        // 5. "Zoomer Fine" fails the length test, so nothing may sit between the base name and the
        // suffix.
        if (displayName.EndsWith(" Fine", StringComparison.OrdinalIgnoreCase) &&
            displayName.Length == ChannelName.Length + 5 &&
            displayName.StartsWith(ChannelName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static ChannelType GetBeamClassificationType(IFaderViewModel? fader)
    {
        var settings = fader?.Settings;
        if (settings is null)
        {
            return ChannelType.Unknown;
        }

        var channelType = settings.ChannelType;
        // Generic reference types do not decide the result; they fall through to the next source.
        if (channelType != ChannelType.Unknown && !IsGenericReference(channelType))
        {
            var coarseType = GetCoarseEquivalent(channelType);
            // The first usable source decides. A non-beam type returns Unknown at once, without
            // trying the later sources.
            return coarseType.GetCategory() == AttributeCategory.Beam ? coarseType : ChannelType.Unknown;
        }

        var metadataType = settings.Metadata?.ChannelType ?? ChannelType.Unknown;
        if (metadataType != ChannelType.Unknown && !IsGenericReference(metadataType))
        {
            var coarseType = GetCoarseEquivalent(metadataType);
            return coarseType.GetCategory() == AttributeCategory.Beam ? coarseType : ChannelType.Unknown;
        }

        var settingsName = settings.Name;
        if (!string.IsNullOrEmpty(settingsName))
        {
            // Only the name is passed to the parser; its first argument is null.
            var parsedType = ChannelTypeParser.Parse(null, settingsName);
            if (parsedType != ChannelType.Unknown)
            {
                var coarseType = GetCoarseEquivalent(parsedType);
                return coarseType.GetCategory() == AttributeCategory.Beam ? coarseType : ChannelType.Unknown;
            }
        }

        var mappingName = fader?.MappingName;
        // The mapping name is parsed only when it differs from the settings name, which was
        // already parsed above.
        if (!string.IsNullOrEmpty(mappingName) && mappingName != settingsName)
        {
            var parsedType = ChannelTypeParser.Parse(null, mappingName);
            if (parsedType != ChannelType.Unknown)
            {
                var coarseType = GetCoarseEquivalent(parsedType);
                return coarseType.GetCategory() == AttributeCategory.Beam ? coarseType : ChannelType.Unknown;
            }
        }

        return ChannelType.Unknown;
    }

    private static ChannelType GetCoarseEquivalent(ChannelType channelType)
    {
        var coarseType = channelType.CoarseVariant();
        // A type with no coarse variant (CoarseVariant gives Unknown) is kept as it is.
        return coarseType == ChannelType.Unknown ? channelType : coarseType;
    }

    private static bool IsGenericReference(ChannelType channelType)
    {
        return channelType is ChannelType.RgbGeneric or ChannelType.CmyGeneric or ChannelType.BeamGeneric;
    }
}
