using System;
using System.Collections.Immutable;
using System.Linq;
using System.Xml.Serialization;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Fixtures;
using RALBENOR.Merge;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// Immutable UI state for a single DMX channel configuration.
/// </summary>
public sealed record DmxChannelConfigState
{
    /// <summary>The channel's value mappings.</summary>
    public ImmutableListWithValueSemantics<DmxValueMapping> Mappings { get; init; } = new();

    /// <summary>The channel name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The channel type.</summary>
    public string Type { get; init; } = string.Empty;

    /// <summary>The resolved channel metadata, if any.</summary>
    [XmlIgnore]
    public ChannelMetadata? Metadata { get; init; }

    /// <summary>
    /// Converts a model to its immutable state representation.
    /// </summary>
    public static DmxChannelConfigState ConvertToState(DmxChannelConfig channelConfig)
    {
        // A null config throws here rather than failing later on the Mappings access.
        Guard.IsNotNull(channelConfig, nameof(channelConfig));

        // Copies the mutable mapping list into an immutable snapshot with value equality, so two
        // states with equal mappings compare equal as records.
        var convertedMappings = channelConfig.Mappings.ToImmutableList().WithValueSemantics();

        return new DmxChannelConfigState
        {
            Mappings = convertedMappings,
            Name = channelConfig.Name,
            Type = channelConfig.Type,
            Metadata = channelConfig.Metadata,
        };
    }

    /// <summary>
    /// Converts immutable state back to its editable model.
    /// </summary>
    public static DmxChannelConfig ConvertToModel(DmxChannelConfigState configState)
    {
        Guard.IsNotNull(configState, nameof(configState));

        // Carry the resolved metadata through the editor round-trip.
        ChannelMetadata? metadata = configState.Metadata;
        // A fresh mutable list, so edits to the model never reach the immutable state.
        var mappingsList = configState.Mappings.ToList();

        var channelConfig = new DmxChannelConfig
        {
            Mappings = mappingsList,
            Name = configState.Name,
            Type = configState.Type,
        };

        // Metadata takes precedence; the type/name parse runs only when no resolved metadata was
        // carried through.
        if (metadata is not null)
        {
            channelConfig = channelConfig.WithMetadata(metadata);
        }
        else
        {
            // Without metadata, seed the DMX-level ChannelType from the type and name.
            channelConfig = channelConfig with
            {
                ChannelType = ChannelTypeParser.Parse(configState.Type, configState.Name),
            };
        }

        // The returned model never shares its mapping list with the state.
        return channelConfig;
    }
}
