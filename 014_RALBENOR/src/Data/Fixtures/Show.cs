/*
 * Holds a show's fixtures, logical groups, name, output settings and video scenes in init-only
 * properties, each set at first to a new list or an empty string.
 */
using System.Collections.Immutable;
using DynamicData.Binding;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.Store;

namespace RALBENOR.Data.Fixtures;

public sealed record Show()
{
    /// <summary>
    /// XmlSerializer writes each fixture as an element named n, with no xsi:nil marker for null
    /// entries.
    /// </summary>
    [System.Xml.Serialization.XmlArrayItem("n", IsNullable = false)]
    public ImmutableListWithValueSemantics<FixtureGroupState> Fixtures { get; init; } = new();

    [System.Xml.Serialization.XmlArray]
    public ImmutableListWithValueSemantics<FixturesLogicalGroupState> Groups { get; init; } = new();

    public string Name { get; init; } = string.Empty;

	public ImmutableListWithValueSemantics<OutputConfig> OutputSettings { get; init; } = new();
    public ImmutableListWithValueSemantics<VideoSceneDescriptionStore> VideoScenes { get; init; } = new();
};
