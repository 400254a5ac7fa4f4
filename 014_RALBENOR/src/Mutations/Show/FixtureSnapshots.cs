/*
 * Extends a fixture snapshot map with extra records. It returns null when there is no snapshot,
 * and the same map when there is nothing to add.
 */
using RALBENOR.Data.Fixtures;
using System;
using System.Collections.Generic;

namespace RALBENOR.Mutations.Show;

internal static class FixtureSnapshots
{
    public static IReadOnlyDictionary<Guid, FixtureRecord>? WithRecords(
        IReadOnlyDictionary<Guid, FixtureRecord>? fixtures,
        IReadOnlyList<FixtureRecord> records)
    {
        if (fixtures is null)
        {
            return null;
        }

        if (records.Count == 0)
        {
            return fixtures;
        }

        var merged = new Dictionary<Guid, FixtureRecord>(fixtures);
        foreach (var record in records)
        {
            // TryAdd keeps the existing entry when an id is already present, and it also drops any
            // later duplicate within records.
            merged.TryAdd(record.Id, record);
        }

        return merged;
    }
}
