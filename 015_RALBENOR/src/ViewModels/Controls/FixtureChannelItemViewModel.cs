/*
 * Builds one display row per fixture channel from a ChannelRecord: a numbered caption, an offset
 * label and the preset ranges. All values are computed once in the constructor; only IsExpanded
 * changes afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using RALBENOR.Data.Fixtures;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls;

/// <summary>
/// Row VM for a single fixture channel. Carries the resolved display name,
/// the DMX channel offset, and this channel's fader-mapping rows (derived
/// from ChannelRecord.EnrichedMetadata.Presets).
/// </summary>
public sealed partial class FixtureChannelItemViewModel : ReactiveObject
{
    [Reactive] private bool _isExpanded;

    public FixtureChannelItemViewModel(ChannelRecord channel)
    {
        // Offset is shown zero-based in ChannelOffsetDisplay but counted from one here: offset 0
        // gives "1  NAME" and "CH 0".
        var displayCounter = channel.Offset + 1;
        // A blank mapping name falls back to the enriched metadata name, then to the base metadata
        // name.
        var displayCaption = string.IsNullOrWhiteSpace(channel.MappingName)
            ? channel.EnrichedMetadata?.Name ?? channel.Metadata.Name
            : channel.MappingName;
        DisplayName = $"{displayCounter}  {displayCaption!.ToUpperInvariant()}";
        ChannelOffsetDisplay = $"CH {channel.Offset}";

        var presets = channel.EnrichedMetadata?.Presets;
        // A null or empty preset list gives an empty array, so HasMappings is false.
        if (presets is { Count: > 0 })
        {
            Mappings = presets
                .Select(p => new FaderMappingRow(p.Name, p.MinValue, p.MaxValue))
                .ToList();
            return;
        }

        Mappings = Array.Empty<FaderMappingRow>();
    }

    public string DisplayName { get; }

    public string ChannelOffsetDisplay { get; }

    public IReadOnlyList<FaderMappingRow> Mappings { get; }

    public bool HasMappings => Mappings.Count > 0;
}
