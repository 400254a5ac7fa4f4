/*
 * Applies batches of changes to an immutable list of per-fixture LED mapping states using
 * copy-on-write. When nothing changes, the input list instance is returned as is; otherwise a new
 * list is built from the first real change onward. LED-point updates are grouped by fixture and
 * matched by channel offset, and whole-fixture updates are matched by instance ID. Both locate
 * fixtures through the same linear index search.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using FixtureLedMappingState = RALBENOR.Data.Models.State.FixtureLedMappingState;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data;
using RALBENOR.Utils;

namespace RALBENOR.Data.Extensions
{
    /// <summary>
    /// Extension methods for adding/updating LED mapping data.
    /// </summary>
    internal static class FixtureStateExtensions
    {
        /// <summary>
        /// Idempotently updates LED point states based on refs.
        /// </summary>
        /// <param name="current">Current states.</param>
        /// <param name="refs">PixelRefs to update.</param>
        /// <param name="updater">Function to update state.</param>
        /// <returns>Updated states or original if unchanged.</returns>
        public static ImmutableListWithValueSemantics<FixtureLedMappingState> IdempotentlyUpdateLedPointStates(ImmutableListWithValueSemantics<FixtureLedMappingState> current, IEnumerable<PixelRef> refs, Func<PixelRef, LedPointState, LedPointState> updater)
        {
            // Stays null until the first fixture actually changes, and later lookups then read
            // this working copy instead of current.
            List<FixtureLedMappingState> mutableStates = null;
            // Grouping by fixture means each fixture is located and rebuilt once, however many
            // refs point into it. A fixture missing from the list is created only if some ref for
            // it yields a change.
            foreach (var group in refs.GroupBy(r => r.FixtureId))
            {
                IReadOnlyList<FixtureLedMappingState> statesRef = (IReadOnlyList<FixtureLedMappingState>)mutableStates ?? current;
                var idx = FindFixtureIndex(statesRef, group.Key);
                var fixtureState = idx >= 0 ? statesRef[idx] : null;
                List<LedPointState> mutableLeds = null;
                foreach (var @ref in group)
                {
                    // Once a working copy exists this reads it, so a point added by an earlier ref
                    // with the same channel offset is found and replaced rather than appended
                    // twice. A missing fixture behaves as an empty point list.
                    IReadOnlyList<LedPointState> ledsRef = (IReadOnlyList<LedPointState>)mutableLeds ?? (IReadOnlyList<LedPointState>)fixtureState?.LedPoints ?? Array.Empty<LedPointState>();
                    var ledIdx = -1;
                    for (int i = 0; i < ledsRef.Count; i++)
                    {
                        if (ledsRef[i].ChannelOffset == @ref.ChannelOffset)
                        {
                            ledIdx = i;
                            break;
                        }
                    }
                    var oldLed = ledIdx >= 0 ? ledsRef[ledIdx] : null;
                    // The updater receives null when no point has this channel offset. Returning
                    // null, or a value equal to the old point, leaves everything untouched.
                    var newLed = updater(@ref, oldLed);
                    if (newLed != null && !newLed.Equals(oldLed))
                    {
                        if (mutableLeds == null)
                            mutableLeds = ledsRef.ToList();
                        if (ledIdx >= 0)
                            mutableLeds[ledIdx] = newLed;
                        else
                            mutableLeds.Add(newLed);
                    }
                }
                if (mutableLeds != null)
                {
                    // A fixture absent from the list starts as a default state carrying only the
                    // group's ID. The with expression keeps its other members and swaps in the new
                    // point list.
                    var newFixtureState = (fixtureState ?? new FixtureLedMappingState { FixtureInstanceId = group.Key }) with
                    {
                        LedPoints = mutableLeds.ToImmutableList().WithValueSemantics()
                    };
                    if (mutableStates == null)
                        mutableStates = current.ToList();
                    if (idx >= 0)
                        mutableStates[idx] = newFixtureState;
                    else
                        mutableStates.Add(newFixtureState);
                }
            }
            // Returning the same instance when nothing changed lets callers detect a no-op by
            // reference comparison.
            return mutableStates != null ? mutableStates.ToImmutableList().WithValueSemantics() : current;
        }

        /// <summary>
        /// Idempotently updates fixtures based on entries.
        /// </summary>
        /// <param name="current">Current states.</param>
        /// <param name="entries">Entries to apply.</param>
        /// <returns>Updated states or original if unchanged.</returns>
        public static ImmutableListWithValueSemantics<FixtureLedMappingState> IdempotentlyUpdateFixtures(ImmutableListWithValueSemantics<FixtureLedMappingState> current, IEnumerable<FixtureMappingEntry> entries)
        {
            List<FixtureLedMappingState> mutableStates = null;
            foreach (var entry in entries)
            {
                IReadOnlyList<FixtureLedMappingState> statesRef = (IReadOnlyList<FixtureLedMappingState>)mutableStates ?? current;
                var idx = FindFixtureIndex(statesRef, entry.FixtureId);
                var val = idx >= 0 ? statesRef[idx] : null;
                // Entries are applied in order, each against the result of the previous ones. A
                // null mapping means removal. When the fixture is absent as well, Equals(null,
                // null) is true and the entry is skipped, so RemoveAt only runs with a valid
                // index.
                if (!Equals(val, entry.Mapping))
                {
                    if (mutableStates == null)
                        mutableStates = current.ToList();
                    if (entry.Mapping == null)
                        mutableStates.RemoveAt(idx);
                    else if (idx >= 0)
                        mutableStates[idx] = entry.Mapping;
                    else
                        mutableStates.Add(entry.Mapping);
                }
            }
            return mutableStates != null ? mutableStates.ToImmutableList().WithValueSemantics() : current;
        }

        /// <summary>
        /// Finds fixture state by instance ID.
        /// </summary>
        /// <param name="states">States list.</param>
        /// <param name="instanceId">Instance ID.</param>
        /// <returns>State or null.</returns>
        public static FixtureLedMappingState FindFixtureState(IReadOnlyList<FixtureLedMappingState> states, Guid instanceId)
        {
            var idx = FindFixtureIndex(states, instanceId);
            return idx >= 0 ? states[idx] : null;
        }

        /// <summary>
        /// Finds fixture index by instance ID.
        /// </summary>
        /// <param name="states">States list.</param>
        /// <param name="instanceId">Instance ID.</param>
        /// <returns>Index or -1.</returns>
        private static int FindFixtureIndex(IReadOnlyList<FixtureLedMappingState> states, Guid instanceId)
        {
            // Linear scan that returns the first match, so lookup cost grows with the list length.
            for (int i = 0; i < states.Count; i++)
                if (states[i].FixtureInstanceId == instanceId) return i;
            return -1;
        }
    }
}
