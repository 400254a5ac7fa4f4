using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RALBENOR.Mutations.Fixture;

/// <summary>
/// Add or remove a set of fixtures from a group, optionally reordering it.
/// </summary>
public sealed record UpdateGroupFixturesMutation(
	Guid GroupId,
	IReadOnlyList<Guid> FixtureIds,
	bool Remove,
	IReadOnlyList<Guid> Order = null) : IFixtureNetEffect
{
	public string Description => Remove ? $"Remove fixtures from group {GroupId}" : $"Add fixtures to group {GroupId}";

	/// <summary>
	/// Whether the group differs between <paramref name="saved"/> and
	/// <paramref name="now"/>: it exists on only one side, or its name, color,
	/// auto-delete flag or fixture sequence has changed.
	/// </summary>
	public bool StillChanges(FixtureStoreState saved, FixtureStoreState now)
	{
		saved.Groups.TryGetValue(GroupId, out FixtureGroupRecord savedGroup);
		now.Groups.TryGetValue(GroupId, out FixtureGroupRecord nowGroup);

		if (savedGroup == null || nowGroup == null)
		{
			// Missing on both sides counts as unchanged; missing on only one side counts as a
			// change.
			return !ReferenceEquals(savedGroup, nowGroup);
		}

		// FixtureIds is an ImmutableArray<Guid> and record equality would
		// reference-compare it, so the elements are compared explicitly:
		// Add/Remove rewrite the array afresh on every apply.
		return savedGroup.Name != nowGroup.Name ||
			savedGroup.GroupColor != nowGroup.GroupColor ||
			savedGroup.AutoDeleteWhenEmpty != nowGroup.AutoDeleteWhenEmpty ||
			!savedGroup.FixtureIds.SequenceEqual(nowGroup.FixtureIds);
	}

	public FixtureStoreState Apply(FixtureStoreState state)
	{
		// An unknown group makes this a no-op.
		if (!state.Groups.TryGetValue(GroupId, out FixtureGroupRecord group))
		{
			return state;
		}

		ImmutableArray<Guid> updated;

		if (Remove)
		{
			HashSet<Guid> removing = FixtureIds.ToHashSet();
			// Ids not in the group are ignored, and the surviving ids keep their order.
			updated = [.. group.FixtureIds.Where(id => !removing.Contains(id))];
		}
		else
		{
			HashSet<Guid> existing = group.FixtureIds.ToHashSet();
			// existing.Add returns false for ids already in the group or repeated in FixtureIds,
			// so each id is appended once, in request order.
			updated = group.FixtureIds.AddRange(FixtureIds.Where(existing.Add));

			if (Order is { Count: > 0 })
			{
				// Apply the explicit ordering; unlisted fixtures keep their relative order at the end.
				Dictionary<Guid, int> positions = new();

				for (int i = 0; i < Order.Count; i++)
				{
					// TryAdd keeps the first position when Order lists an id more than once.
					positions.TryAdd(Order[i], i);
				}

				// Example: [A,B,C,D] with Order [C,A] gives [C,A,B,D]; B and D sort as
				// int.MaxValue and keep their original order by index.
				updated = [.. updated
					.Select((id, index) => (id, index))
					.OrderBy(x => positions.TryGetValue(x.id, out int p) ? p : int.MaxValue)
					.ThenBy(x => x.index)
					.Select(x => x.id)];
			}
		}

		if (!updated.SequenceEqual(group.FixtureIds))
		{
			FixtureStoreState next = state with
			{
				Groups = state.Groups.SetItem(GroupId, group with { FixtureIds = updated })
			};

			return next;
		}

		return state;
	}
}
