using System.Globalization;

namespace RALBENOR.Data.Fixtures
{
    /// <summary>The rule that recognises the pixels a LED strip put in a fixture group patch.</summary>
    public static class LedStripMarks
    {
        /// <summary>A group needs at least this many fixtures to be recognised as a strip.</summary>
        public const int FewestLedsRecognised = 2;
        /// <summary>
        /// Marks the fixtures of every strip-shaped group that is not yet marked.
        /// Returns <paramref name="fixtures"/> itself when nothing changed.
        /// </summary>
        public static IReadOnlyList<FixtureRecord> MarkUnmarkedStrips(
            IReadOnlyList<FixtureRecord> fixtures,
            IReadOnlyList<FixtureGroupRecord> groups)
        {
            ArgumentNullException.ThrowIfNull(fixtures);
            ArgumentNullException.ThrowIfNull(groups);

            // With no groups nothing can match, so the same list comes back and the index is never
            // built.
            if (groups.Count == 0)
            {
                return fixtures;
            }

            // Both are built lazily, only once a group is large enough to test, so lists without
            // strips cost no allocation.
            Dictionary<Guid, int>? indexById = null;
            FixtureRecord[]? result = null;

            foreach (FixtureGroupRecord group in groups)
            {
                // Groups smaller than this are never touched, even when their names follow the
                // strip pattern.
                if (group.FixtureIds.Length < FewestLedsRecognised)
                {
                    continue;
                }

                indexById ??= IndexById(fixtures);
                List<int> indices = new(group.FixtureIds.Length);
                foreach (Guid id in group.FixtureIds)
                {
                    if (indexById.TryGetValue(id, out int index))
                    {
                        indices.Add(index);
                    }
                }

                // A fixture that cannot be found leaves the group out rather than shrinking it.
                if (indices.Count != group.FixtureIds.Length || indices.Distinct().Count() != indices.Count)
                {
                    continue;
                }

                // Reads from the copy once one exists, so a fixture already marked by an earlier
                // group fails IsMarked and cannot be claimed twice.
                IReadOnlyList<FixtureRecord> source = result ?? fixtures;
                // Despite its name, IsMarked is true when the pixels are still unmarked and
                // strip-shaped.
                if (!IsMarked(group.Name, indices.Select(i => source[i]).ToList()))
                {
                    continue;
                }

                // The caller's list is copied only on the first change, so it is never modified in
                // place.
                result ??= [.. fixtures];
                foreach (int index in indices)
                {
                    // Records are replaced through with-copies; other fixtures keep their original
                    // instances.
                    result[index] = result[index] with { LedStripId = group.Id };
                }
            }

            return result ?? fixtures;
        }

        /// <summary>
        /// A test of the shape the importer gives its fixtures, checked across the whole group.
        /// <para>
        /// Every pixel has the same channel count, is imported from a strip, is not yet marked,
        /// and is named with the group's own name followed by a 1-based running number. Because
        /// that number runs from 1 up to the group's fixture count and cannot repeat, the count of
        /// these alone is enough to choose the group.
        /// </para>
        /// </summary>
        private static bool IsMarked(string groupName, IReadOnlyList<FixtureRecord> pixels)
        {
            ushort channels = pixels[0].ChannelCount;
            HashSet<int> numbers = [];
            string prefix = groupName + " #";
            foreach (FixtureRecord fixture in pixels)
            {
                // With NumberStyles.None, signs, spaces and separators fail to parse, so "Strip
                // #+1" or "Strip # 1" are rejected.
                if (fixture.LedStripId != Guid.Empty
                    || fixture.Source != FixtureSource.LedStrip
                    || fixture.DatabaseId != Guid.Empty
                    || fixture.ChannelCount != channels
                    || channels == 0
                    || !fixture.Name.StartsWith(prefix, StringComparison.Ordinal)
                    || !int.TryParse(fixture.Name.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                    || number < 1
                    || number > pixels.Count
                    || !numbers.Add(number))
                {
                    return false;
                }
            }

            return true;
        }

        private static Dictionary<Guid, int> IndexById(IReadOnlyList<FixtureRecord> fixtures)
        {
            Dictionary<Guid, int> indexById = new (fixtures.Count);
            for (int i = 0; i < fixtures.Count; i++)
            {
                // TryAdd keeps the first index of a repeated id, so later duplicates in the list
                // are never marked.
                indexById.TryAdd(fixtures[i].Id, i);
            }

            return indexById;
        }
    }
}
