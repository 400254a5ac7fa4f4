/*
 * Keeps oscillator fader membership in step when fixtures are removed, cloned or restored, as one
 * IFixtureScopedProgramData handler over ProgramState. Remove strips owned ids from each
 * oscillator's FadersIds. Clone appends clone channel ids after the ids they were cloned from.
 * Restore puts owned ids back from the matching oscillator in a snapshot. Each method returns the
 * same ProgramState instance when nothing changes. Otherwise it copies only the oscillator list
 * and replaces changed entries at their index, so oscillator order is kept. Remove first calls
 * Holds as a quick test.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State.FixtureScoped.Handlers;

public sealed class OscillatorMembershipData : IFixtureScopedProgramData
{
    /// <summary>
    /// Stops at the first oscillator that lists an owned fader id, and returns false when there are
    /// no oscillators.
    /// </summary>
    public bool Holds(ProgramState program, FixtureRemovalKeys keys)
    {
        foreach (OscillatorState oscillator in program.GroupManager.Oscillators)
        {
            foreach (Guid id in oscillator.FadersIds)
            {
                if (!OwnsFader(keys, id))
                    continue;

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A fader id counts as owned when it appears in either ChannelIds or RemovedStateIds.
    /// </summary>
    private static bool OwnsFader(FixtureRemovalKeys keys, Guid id)
        => keys.ChannelIds.Contains(id) || keys.RemovedStateIds.Contains(id);

    public ProgramState Remove(ProgramState program, FixtureRemovalKeys keys)
    {
        if (!Holds(program, keys))
            return program;

        // Only oscillators that contain an owned id are rebuilt with a filtered FadersIds; the
        // rest keep their instance, and the surviving ids keep their order.
        ImmutableListWithValueSemantics<OscillatorState> oscillators = program.GroupManager.Oscillators
            .Select(osc => osc.FadersIds.Any(id => OwnsFader(keys, id))
                ? osc with
                {
                    FadersIds = osc.FadersIds
                        .Where(id => !OwnsFader(keys, id))
                        .ToImmutableList()
                        .WithValueSemantics()
                }
                : osc)
            .ToImmutableList()
            .WithValueSemantics();

        return program with
        {
            GroupManager = program.GroupManager with { Oscillators = oscillators }
        };
    }

    public ProgramState Clone(ProgramState program, FixtureCloneKeys keys)
    {
        // With no source-to-clone channel map there is nothing to add.
        if (keys.SourceKeyToCloneChannelIds.Count == 0)
            return program;

        ImmutableListWithValueSemantics<OscillatorState> current = program.GroupManager.Oscillators;
        // Stays null until the first oscillator changes, so an untouched program is returned as
        // the same instance.
        System.Collections.Generic.List<OscillatorState>? newOscillators = null;

        for (int i = 0; i < current.Count; i++)
        {
            OscillatorState oscillator = current[i];
            System.Collections.Generic.List<Guid>? additions = null;

            foreach (Guid fadersId in oscillator.FadersIds)
            {
                // For example, with FadersIds [A, B] and a map A -> [A1, A2], additions becomes
                // [A1, A2] and the result is [A, B, A1, A2].
                if (!keys.SourceKeyToCloneChannelIds.TryGetValue(fadersId, out System.Collections.Generic.IReadOnlyList<Guid>? clones))
                    continue;

                foreach (Guid clone in clones)
                {
                    // Skipping ids that are already present or already queued keeps each clone id
                    // once, even when two source ids map to the same clone.
                    if (oscillator.FadersIds.Contains(clone))
                        continue;
                    if (additions is not null && additions.Contains(clone))
                        continue;

                    (additions ??= []).Add(clone);
                }
            }

            if (additions is null)
                continue;

            // The copy of the list is made once; later changed indexes are written into the same
            // list.
            newOscillators ??= [.. current];
            newOscillators[i] = oscillator with
            {
                FadersIds = oscillator.FadersIds.Concat(additions).ToImmutableList().WithValueSemantics()
            };
        }

        if (newOscillators is null)
            return program;

        return program with
        {
            GroupManager = program.GroupManager with
            {
                Oscillators = newOscillators.ToImmutableList().WithValueSemantics()
            }
        };
    }

    public ProgramState Restore(ProgramState program, ProgramState snapshot, FixtureRemovalKeys keys)
    {
        // Snapshot oscillators are indexed by Id; if an Id appears twice, the last one wins.
        System.Collections.Generic.Dictionary<Guid, OscillatorState> snapshotById = [];
        foreach (OscillatorState oscillator in snapshot.GroupManager.Oscillators)
            snapshotById[oscillator.Id] = oscillator;

        // An empty snapshot has nothing to restore.
        if (snapshotById.Count == 0)
            return program;

        ImmutableListWithValueSemantics<OscillatorState> current = program.GroupManager.Oscillators;
        System.Collections.Generic.List<OscillatorState>? newOscillators = null;

        for (int i = 0; i < current.Count; i++)
        {
            OscillatorState oscillator = current[i];
            // Oscillators missing from the snapshot are skipped, and snapshot oscillators no
            // longer in the program are not recreated.
            if (!snapshotById.TryGetValue(oscillator.Id, out OscillatorState? snapshotOscillator))
                continue;

            // Seeded with the current ids so that Add returns false for duplicates. For example,
            // current [B] and snapshot [A, B, C] with A and C owned gives [B, A, C].
            System.Collections.Generic.HashSet<Guid> present = new(oscillator.FadersIds);
            System.Collections.Generic.List<Guid>? additions = null;

            foreach (Guid fadersId in snapshotOscillator.FadersIds)
            {
                if (!OwnsFader(keys, fadersId))
                    continue;
                if (!present.Add(fadersId))
                    continue;

                (additions ??= []).Add(fadersId);
            }

            if (additions is null)
                continue;

            newOscillators ??= [.. current];
            newOscillators[i] = oscillator with
            {
                FadersIds = oscillator.FadersIds.Concat(additions).ToImmutableList().WithValueSemantics()
            };
        }

        if (newOscillators is null)
            return program;

        return program with
        {
            GroupManager = program.GroupManager with
            {
                Oscillators = newOscillators.ToImmutableList().WithValueSemantics()
            }
        };
    }
}
