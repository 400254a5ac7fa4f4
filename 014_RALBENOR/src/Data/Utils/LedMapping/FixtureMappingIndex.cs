/*
 * Builds two dictionary lookups from a list of fixture LED mappings in a single pass: fixture id
 * to its mapping, and the pair (fixture id, offset) to one LED point. The offset key is normally
 * the point's ChannelOffset, but a fixture whose points repeat an offset is keyed by list position
 * instead, so no point overwrites another. After Build, lookups only read the dictionaries.
 */
using RALBENOR.Data.Models.State;
using System.Runtime.CompilerServices;

namespace RALBENOR.Data.Utils.LedMapping;

/// <summary>
/// Pre-built immutable index for O(1) fixture and LED point lookups.
/// </summary>
public sealed class FixtureMappingIndex
{
    /// <summary>
    /// Shared result for empty input; Build returns this same instance instead of allocating.
    /// </summary>
    public static readonly FixtureMappingIndex Empty = new(
        new Dictionary<Guid, FixtureLedMappingState>(),
        new Dictionary<(Guid, ushort), LedPointState>());

    private readonly Dictionary<Guid, FixtureLedMappingState> m_byFixtureId;
    private readonly Dictionary<(Guid FixtureId, ushort Offset), LedPointState> m_byFixtureIdAndOffset;

    private FixtureMappingIndex(
        Dictionary<Guid, FixtureLedMappingState> byFixtureId,
        Dictionary<(Guid, ushort), LedPointState> byFixtureIdAndOffset)
    {
        m_byFixtureId = byFixtureId;
        m_byFixtureIdAndOffset = byFixtureIdAndOffset;
    }

    public static FixtureMappingIndex Build(IReadOnlyList<FixtureLedMappingState> mappings)
    {
        if (mappings.Count == 0) return Empty;

        var byId = new Dictionary<Guid, FixtureLedMappingState>(mappings.Count);
        var byOffset = new Dictionary<(Guid, ushort), LedPointState>();

        for (var i = 0; i < mappings.Count; i++)
        {
            var mapping = mappings[i];
            // A later mapping with the same FixtureInstanceId replaces the earlier one here, while
            // the earlier fixture's point keys stay unless overwritten by equal keys.
            byId[mapping.FixtureInstanceId] = mapping;

            // When points share a channel offset, they are indexed by their position in the list instead.
            var positionalIndex = UsePositionalIndex(mapping.LedPoints);

            for (var j = 0; j < mapping.LedPoints.Count; j++)
            {
                var point = mapping.LedPoints[j];
                // The choice is made per fixture: offsets 3, 3, 5 become keys 0, 1, 2, while
                // offsets 3, 4, 5 stay 3, 4, 5.
                var effectiveOffset = positionalIndex ? (ushort)j : point.ChannelOffset;
                byOffset[(mapping.FixtureInstanceId, effectiveOffset)] = point;
            }
        }

        return new FixtureMappingIndex(byId, byOffset);
    }

    /// <summary>
    /// Decides whether <see cref="Build"/> indexes points by position:
    /// true when at least two points share the same ChannelOffset.
    /// </summary>
    private static bool UsePositionalIndex(ImmutableListWithValueSemantics<LedPointState> points)
    {
        // Zero or one point cannot collide, so no set is allocated.
        if (points.Count <= 1) return false;

        var seenOffsets = new HashSet<ushort>(points.Count);
        for (var i = 0; i < points.Count; i++)
            if (!seenOffsets.Add(points[i].ChannelOffset)) return true;

        return false;
    }

    /// <summary>
    /// True whenever the fixture has a mapping, even one with no LED points.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsPointMapped(Guid fixtureInstanceId) =>
        m_byFixtureId.ContainsKey(fixtureInstanceId);

    /// <summary>
    /// channelOffset must match the key chosen in Build, which is the list position for fixtures
    /// with repeated offsets; unknown pairs give null.
    /// </summary>
    public LedPointState? GetPointState(Guid fixtureInstanceId, ushort channelOffset) =>
        m_byFixtureIdAndOffset.TryGetValue((fixtureInstanceId, channelOffset), out var point)
            ? point
            : null;

    public IEnumerable<Guid> GetMappedFixtureIds() => m_byFixtureId.Keys;
}
