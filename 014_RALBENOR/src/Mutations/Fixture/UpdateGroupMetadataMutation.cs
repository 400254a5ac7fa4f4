using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using System;

namespace RALBENOR.Mutations.Fixture;

/// <summary>
/// Rename a fixture group and/or change its color. Null on either
/// field means "leave as is" so the caller can do partial renames or pure color
/// changes without resending the other.
/// </summary>
public sealed record UpdateGroupMetadataMutation(Guid GroupId, string NewName, string NewColor) : IFixtureMutation
{
	public string Description => $"Update group {GroupId} metadata";

	public FixtureStoreState Apply(FixtureStoreState state)
	{
		if (!state.Groups.TryGetValue(GroupId, out FixtureGroupRecord group))
		{
			return state;
		}

		// A null field keeps the current value, so either field can be changed on its own.
		FixtureGroupRecord updated = group with
		{
			Name = NewName ?? group.Name,
			GroupColor = NewColor ?? group.GroupColor
		};

		// Record equality compares the name and color too, so resending the current values returns
		// the same state and records no change.
		if (updated.Equals(group))
		{
			return state;
		}

		return state with { Groups = state.Groups.SetItem(GroupId, updated) };
	}
}
