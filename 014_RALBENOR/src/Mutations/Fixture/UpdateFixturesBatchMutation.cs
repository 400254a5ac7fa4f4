using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALBENOR.Mutations.Fixture;

/// <summary>
/// Replace an entire set of fixtures in one atomic store mutation. The batch is
/// rejected if its final state would leave two fixtures overlapping.
/// </summary>
public sealed record UpdateFixturesBatchMutation(IReadOnlyList<FixtureRecord> Updates) : IFixtureMutation
{
	public string Description => $"Batch-update {Updates.Count} fixture(s)";

	public FixtureStoreState Apply(FixtureStoreState state)
	{
		// Updates for ids not in the store are dropped here and skipped again when patching, so
		// they never reach the overlap check.
		Dictionary<Guid, FixtureRecord> incoming = Updates.Where(u => state.Fixtures.ContainsKey(u.Id)).ToDictionary(u => u.Id);

		// A batch that itself lands two fixtures on top of each other is a broken
		// computation, not a user conflict - reject it rather than persisting it.
		foreach (FixtureRecord incomingFixture in incoming.Values)
		{
			foreach (KeyValuePair<Guid, FixtureRecord> existing in state.Fixtures)
			{
				if (existing.Key == incomingFixture.Id) continue;

				// When the other fixture is also in the batch, compare against where it will land,
				// so two fixtures moved together are checked in their final positions.
				FixtureRecord comparand = incoming.TryGetValue(existing.Key, out FixtureRecord replacement)
					? replacement : existing.Value;

				if (Overlaps(incomingFixture, comparand))
				{
					// Throwing rejects the whole batch, so no fixture in it is stored.
					throw new InvalidOperationException(
						$"UpdateFixturesBatchMutation would leave fixture {incomingFixture.Id} " +
						$"at U{incomingFixture.Universe}:{incomingFixture.StartChannel}-{incomingFixture.DmxEndChannel} " +
						$"overlapping fixture {comparand.Id}.");
				}
			}
		}

		// Store every record whose fixture exists; if nothing changed the dictionary
		// stays the same instance, so unrelated observers of this state aren't dirtied.
		var patched = state.Fixtures;
		foreach (FixtureRecord incomingFixture in Updates)
		{
			if (patched.ContainsKey(incomingFixture.Id))
			{
				patched = patched.SetItem(incomingFixture.Id, incomingFixture);
			}
		}

		// Returning the original instance lets callers tell that the batch changed nothing.
		if (ReferenceEquals(patched, state.Fixtures))
		{
			return state;
		}

		return state with { Fixtures = patched };
	}

	private static bool Overlaps(FixtureRecord a, FixtureRecord b)
	{
		if (a.Universe != b.Universe) return false;
		// Channel ranges are inclusive: 1-10 and 10-20 overlap on channel 10, while 1-10 and 11-20
		// do not.
		return a.StartChannel <= b.DmxEndChannel && b.StartChannel <= a.DmxEndChannel;
	}
}
