/*
 * Rewrites group automation mappings whose target is a name-derived GUID so that they point at the
 * matching FixtureGroupRecord.Id.
 */
using System.Collections.Immutable;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Utils;

/// <summary>
/// Links group automation slots to their record GUIDs.
/// </summary>
public static class GroupAutomationTarget
{
    /// <summary>
    /// Deterministic fallback GUID for loose-mapping compatibility when the
    /// original project stored names but not <see cref="FixtureGroupRecord.Id"/>.
    /// </summary>
    public static Guid LegacyIdFor(string groupName)
    {
        // The "Group_" prefix and GuidHelper make the result depend only on the name, so equal
        // names always give the same GUID.
        return GuidHelper.FromString("Group_" + groupName);
    }

    /// <summary>
    /// Swaps legacy fallback IDs for record IDs, additively.
    /// </summary>
    public static ImmutableListWithValueSemantics<AutomationMapping> LinkById(
        ImmutableListWithValueSemantics<AutomationMapping> mappings,
        IEnumerable<FixtureGroupRecord> groups)
    {
        ArgumentNullException.ThrowIfNull(mappings);
        ArgumentNullException.ThrowIfNull(groups);

        var groupList = groups.ToList();
        if (groupList.Count == 0)
        {
            // Both early exits return the input instance itself.
            return mappings;
        }

        if (!mappings.Any(m => m.TargetKind == AutomatableKind.Group))
        {
            return mappings;
        }

        var validIds = groupList.Select(g => g.Id).ToHashSet();

        var legacyToRecord = new Dictionary<Guid, Guid>();
        foreach (var record in groupList)
        {
            var legacy = LegacyIdFor(record.Name);
            // TryAdd keeps the first record when two groups share a name.
            legacyToRecord.TryAdd(legacy, record.Id);
        }

        var changed = false;
        var resolved = mappings
            .Select(m =>
            {
                // Non-group mappings, and those already pointing at an existing record id, are
                // passed through unchanged.
                if (m.TargetKind != AutomatableKind.Group || validIds.Contains(m.TargetId))
                {
                    return m;
                }

                if (!legacyToRecord.TryGetValue(m.TargetId, out var actualId))
                {
                    // An unknown id that is not derived from any current group name is left as it
                    // is.
                    return m;
                }

                changed = true;
                return m with { TargetId = actualId };
            })
            .ToList();

        // The original list is returned when no mapping was rewritten.
        if (!changed)
        {
            return mappings;
        }

        return resolved.ToImmutableList().WithValueSemantics();
    }
}
