/*
 * Compares the oscillators of the working state's active program with those of the committed
 * program that has the same id, and lazily yields one mutation per difference. Ids found only in
 * working become adds, ids in both whose values differ become state updates, and ids found only in
 * committed become removals, emitted after all adds and updates.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using RALBENOR.Data;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Derives individual oscillator mutations between two complete show states.
/// </summary>
public static class OscillatorDiff
{
    /// <summary>
    /// Yields add, update, and remove mutations that transform one show state into another.
    /// </summary>
    /// <param name="committed">Committed show state.</param>
    /// <param name="working">Working show state.</param>
    /// <returns>Oscillator diff mutations.</returns>
    public static IEnumerable<IPerformanceShowMutation> Diff(ShowState committed, ShowState working)
    {
        // Because the method is an iterator, these checks run on the first MoveNext rather than
        // when Diff is called.
        ArgumentNullException.ThrowIfNull(committed);
        ArgumentNullException.ThrowIfNull(working);

        // The committed program is found by the working active program id across all banks. If
        // either side lacks the program, it counts as having no oscillators, so the other side's
        // oscillators all become adds or all become removes.
        Guid programId = working.ActiveProgramId;
        IReadOnlyList<OscillatorState> workingOscillators = (IReadOnlyList<OscillatorState>?)working.ActiveProgram?.GroupManager.Oscillators
            ?? Array.Empty<OscillatorState>();
        IReadOnlyList<OscillatorState> committedOscillators = (IReadOnlyList<OscillatorState>?)committed.Banks
                .SelectMany(bank => bank.Programs)
                .FirstOrDefault(program => program.Id == programId)
                ?.GroupManager.Oscillators
            ?? Array.Empty<OscillatorState>();

        // ToDictionary throws if one program holds two oscillators with the same id.
        Dictionary<Guid, OscillatorState> workingById = workingOscillators.ToDictionary(oscillator => oscillator.Id);
        Dictionary<Guid, OscillatorState> committedById = committedOscillators.ToDictionary(oscillator => oscillator.Id);

        foreach (KeyValuePair<Guid, OscillatorState> pair in workingById)
        {
            (Guid id, OscillatorState oscillator) = pair;
            if (!committedById.TryGetValue(id, out OscillatorState? committedOscillator))
            {
                yield return new AddOscillator(oscillator);
                continue;
            }

            // Equality is decided by OscillatorState's Equals, and equal pairs yield nothing.
            if (!Equals(committedOscillator, oscillator))
            {
                yield return new SetOscillatorState(id, oscillator);
            }
        }

        foreach (Guid id in committedById.Keys)
        {
            if (!workingById.ContainsKey(id))
            {
                yield return new RemoveOscillator(id);
            }
        }
    }
}
