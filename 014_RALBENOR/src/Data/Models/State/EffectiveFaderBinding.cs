using System;
using System.Collections.Generic;
using System.Linq;
using RALBENOR.Data.Enums;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// Read-time composition of a fader's effective per-source bindings. Base bindings are stored
/// once on <see cref="FaderState"/>; Live adjustments are keyed by fader id in
/// <see cref="LiveAutomationLayer"/> — a cleared bind means "no binding under Live", not
/// "fall back to the base".
/// </summary>
public static class EffectiveFaderBinding
{
    /// <summary>
    /// The fader's effective VST id: the Live bind (0 = explicitly cleared), else the base.
    /// </summary>
    public static ushort EffectiveVstId(FaderState fader, LiveAutomationLayer layer)
        => layer.TryGetBind(fader.Id, LiveAutomationKind.Vst, out var live)
            ? live.IsCleared ? (ushort)0 : live.VstId
            : fader.VstId;

    /// <summary>
    /// A parameter index for a new shared binding over <paramref name="runLength"/> consecutive
    /// slots: prefers the effective id shared by all selected faders, else the first run of
    /// <paramref name="runLength"/> free (unused) indices within
    /// <c>1..<paramref name="maxParam"/></c>, else 1.
    /// </summary>
    public static int SuggestVstParam(IReadOnlyCollection<FaderState> faders, LiveAutomationLayer layer, IReadOnlyCollection<Guid> selectedIds, int runLength, int maxParam)
    {
        // Only positive ids count as used; 0 means unbound or explicitly cleared.
        var used = new HashSet<int>();
        // Holds the effective ids of the selected faders, including 0, so a mix of bound and
        // unbound faders yields more than one entry.
        var selected = new HashSet<int>();
        foreach (var f in faders)
        {
            var id = EffectiveVstId(f, layer);
            if (id > 0)
            {
                used.Add(id);
            }

            // A selected id with no matching fader adds nothing; if no selected fader is found,
            // the set stays empty and the search below runs.
            if (selectedIds.Contains(f.Id))
            {
                selected.Add(id);
            }
        }

        // All selected faders share one effective id → continue it.
        if (selected.Count == 1 && selected.First() > 0)
        {
            return selected.First();
        }

        // The bound keeps the whole run inside 1..maxParam, e.g. runLength 3 and maxParam 10 gives
        // candidates 1 to 8. If runLength exceeds maxParam the loop never runs and 1 is returned.
        for (var candidate = 1; candidate + runLength - 1 <= maxParam; candidate++)
        {
            var free = true;
            // Stops at the first used slot in the run, so a clash costs no further checks.
            for (var offset = 0; offset < runLength && free; offset++)
            {
                free = !used.Contains(candidate + offset);
            }

            if (free)
            {
                return candidate;
            }
        }

        // No free run fits, so this can collide with an existing binding.
        return 1;
    }

    /// <summary>
    /// The fader's effective MIDI mapping: the Live bind (none = explicitly cleared), else the
    /// base <see cref="MidiMappingData"/>. <c>null</c> when no mapping applies.
    /// </summary>
    public static MidiMappingData? EffectiveMidi(FaderState fader, LiveAutomationLayer layer)
    {
        // Any Live entry wins outright, even a cleared one; the base mapping is consulted only
        // when Live has no entry for this kind.
        if (layer.TryGetBind(fader.Id, LiveAutomationKind.Midi, out var live))
        {
            return live.IsCleared ? null : live.Midi;
        }

        // The base counts as unbound only when the event type is None; channel and id are not
        // checked.
        if (fader.MidiEventType == MidiEventType.None)
        {
            return null;
        }

        return new MidiMappingData(fader.MidiEventType, fader.MidiEventChannel, fader.MidiEventId);
    }

    /// <summary>
    /// The fader's effective audio mapping: the Live bind only when its strength is positive (0
    /// = explicitly cleared), else the base (SoundLevel > 0). <c>null</c> when no mapping.
    /// </summary>
    public static AudioBindingPayload? EffectiveAudio(FaderState fader, LiveAutomationLayer layer)
    {
        if (layer.TryGetBind(fader.Id, LiveAutomationKind.Audio, out var live))
        {
            // A Live entry with zero or negative strength also returns null rather than falling
            // back to the base.
            return live is { IsCleared: false, Audio: { SoundLevel: > 0 } audio } ? audio : null;
        }

        return fader.SoundLevel <= 0
            ? null
            : new AudioBindingPayload(fader.SoundLevel, fader.SoundAttack, fader.SoundRelease, fader.SoundBandIndex);
    }
}
