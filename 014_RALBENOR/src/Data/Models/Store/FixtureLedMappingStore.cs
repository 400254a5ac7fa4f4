/*
 * Storage form of one fixture's LED layout: the fixture id plus its LED points. Each point is
 * converted through LedPointStore in both directions, keeping its position in the list.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Xml.Serialization;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.Store;

public sealed class FixtureLedMappingStore
{
    public Guid FixtureInstanceId { get; set; }

    /// <summary>
    /// The points are written as one wrapper element with a child per point. If nothing is stored,
    /// the empty default becomes an empty list in the state.
    /// </summary>
    [XmlArray]
    public LedPointStore[] LedPoints { get; set; } = Array.Empty<LedPointStore>();

    public static FixtureLedMappingStore FromState(FixtureLedMappingState state) =>
    new()
    {
        FixtureInstanceId = state.FixtureInstanceId,
        LedPoints = state.LedPoints.Select(LedPointStore.FromState).ToArray()
    };

    public FixtureLedMappingState ToState() =>
        new()
        {
            FixtureInstanceId = FixtureInstanceId,
            LedPoints = LedPoints.Select(static p => p.ToState()).ToImmutableList().WithValueSemantics()
        };
}
