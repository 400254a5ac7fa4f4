/*
 * Maintains a program's fader state rows for fixture removal, cloning and undo. Removal works only
 * from the state ids locked in by FixtureRemovalKeys.Resolve, so keys from ForAnyProgram, whose
 * set is empty, remove and restore nothing here. Clone appends a row for each placement that has
 * resolved source data and no existing row. Restore reinserts removed rows in the snapshot's
 * order. Each method returns the given program instance when nothing changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State.FixtureScoped.Handlers;

/// <summary>
/// Fader state rows held by a program.
/// </summary>
/// <remarks>
/// A clone rebuilds each cloned fader by merging the source row's styling over the
/// resolved source program data.
/// </remarks>
public sealed class FaderStatesData : IFixtureScopedProgramData
{
    /// <inheritdoc />
    public bool Holds(ProgramState program, FixtureRemovalKeys keys)
    {
        // Removal matches the stored state ids rather than re-testing fixture, channel or address
        // keys, so rows added after Resolve are kept.
        if (keys.RemovedStateIds.Count == 0)
        {
            return false;
        }

        foreach (FaderState state in program.States)
        {
            if (keys.RemovedStateIds.Contains(state.Id))
            {
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc />
    public ProgramState Remove(ProgramState program, FixtureRemovalKeys keys)
    {
        if (!Holds(program, keys))
        {
            return program;
        }

        ImmutableListWithValueSemantics<FaderState> states = program.States
            .Where(state => !keys.RemovedStateIds.Contains(state.Id))
            .ToImmutableList()
            .WithValueSemantics();

        return program with { States = states };
    }

    /// <inheritdoc />
    public ProgramState Clone(ProgramState program, FixtureCloneKeys keys)
    {
        if (keys.Placements.Count == 0)
        {
            return program;
        }

        var byId = new Dictionary<Guid, FaderState>(program.States.Count);

        foreach (FaderState state in program.States)
        {
            byId[state.Id] = state;
        }

        List<FaderState>? added = null;

        foreach (CloneChannelPlacement placement in keys.Placements)
        {
            // An existing row with the clone id makes repeated clone folds add nothing. A
            // placement with no resolved data, meaning the source channel had neither an override
            // nor a stored row at its address, adds no fader.
            if (byId.ContainsKey(placement.CloneChannelId)
                || !keys.ResolvedSourceData.TryGetValue(placement.CloneChannelId, out FaderProgramData data))
            {
                continue;
            }

            // Fields not set below, such as styling, come from the source row when the program
            // holds one, and otherwise from a default FaderState.
            FaderState styling = byId.GetValueOrDefault(placement.SourceChannelId) ?? new FaderState();

            added ??= [];
            // The clone is always a non-virtual fader on the clone fixture's address, with value,
            // lock, MIDI, sound and VST settings taken from the resolved data.
            added.Add(styling with
            {
                Id = placement.CloneChannelId,
                DmxAddress = placement.CloneDmxAddress,
                OwnerFixtureId = placement.CloneFixtureId,
                IsVirtual = false,
                Value = data.Value,
                ShadowValue = data.ShadowValue,
                IsLocked = data.IsLocked,
                Inverted = data.Inverted,
                MidiEventType = data.MidiEventType,
                MidiEventChannel = data.MidiEventChannel,
                MidiEventId = data.MidiEventId,
                SoundLevel = data.SoundLevel,
                SoundAttack = data.SoundAttack,
                SoundRelease = data.SoundRelease,
                SoundBandIndex = data.SoundBandIndex,
                VstId = data.VstId
            });
        }

        if (added is null)
        {
            return program;
        }

        return program with
        {
            States = program.States.AddRange(added).WithValueSemantics()
        };
    }

    /// <inheritdoc />
    public ProgramState Restore(ProgramState program, ProgramState snapshot, FixtureRemovalKeys keys)
    {
        if (keys.RemovedStateIds.Count == 0)
        {
            return program;
        }

        var current = new Dictionary<Guid, FaderState>(program.States.Count);

        foreach (FaderState state in program.States)
        {
            current[state.Id] = state;
        }

        // If every removed id is still present, the state list is left as it is.
        bool anyMissing = false;

        foreach (Guid id in keys.RemovedStateIds)
        {
            if (!current.ContainsKey(id))
            {
                anyMissing = true;
                break;
            }
        }

        if (!anyMissing)
        {
            return program;
        }

        // Example: the snapshot holds [A, B, C] with B removed, and the live list is [A, C, D]. A
        // and C take their live versions, B comes back from the snapshot in its old slot, and D,
        // absent from the snapshot, is appended, giving [A, B, C, D].
        var ordered = new List<FaderState>(snapshot.States.Count + program.States.Count);
        var emitted = new HashSet<Guid>();

        foreach (FaderState state in snapshot.States)
        {
            if (current.TryGetValue(state.Id, out FaderState live))
            {
                ordered.Add(live);
                emitted.Add(state.Id);
                continue;
            }

            // Snapshot rows that are neither live nor among the removed ids stay deleted.
            if (keys.RemovedStateIds.Contains(state.Id))
            {
                ordered.Add(state);
                emitted.Add(state.Id);
            }
        }

        foreach (FaderState state in program.States)
        {
            if (!emitted.Contains(state.Id))
            {
                ordered.Add(state);
            }
        }

        return program with
        {
            States = ordered.ToImmutableList().WithValueSemantics()
        };
    }
}
