using System;
using System.Collections.Generic;
using RALBENOR.Data.Enums;

namespace RALBENOR.Data.Models.State;

/// <summary>Enforces that at most one live automation source drives a fader's level at any moment.</summary>
public static partial class SingleAutomationSource
{
    // Order in which existing sources are reported as blocking.
    private static readonly LiveAutomationKind[] Order = { LiveAutomationKind.Midi, LiveAutomationKind.Vst, LiveAutomationKind.Audio };

    /// <summary>The kind already automating this fader, or null when the added kind would be alone there.</summary>
    public static LiveAutomationKind? BlockingSource(FaderState fader, LiveAutomationLayer layer, LiveAutomationKind adding)
    {
        // If the fader already carries the kind being added, adding it again conflicts with
        // nothing, so no source is reported as blocking.
        if (Has(fader, layer, adding)) return null;

        // The scan follows Order, so when several other kinds are present the first of Midi, Vst,
        // Audio is the one reported.
        foreach (var kind in Order)
            if (kind != adding && Has(fader, layer, kind)) return kind;

        return null;
    }

    public static LiveAutomationKind? BlockingSource(ShowState state, Guid faderId, LiveAutomationKind adding)
    {
        var fader = state.GetFader(faderId);
        // An unknown fader id gives null, the same answer as when nothing blocks.
        return fader is null ? null : BlockingSource(fader, state.LiveAutomation, adding);
    }

    /// <summary>The faders present in both lists whose automation mapping differs between them.</summary>
    public static IReadOnlyList<FaderState> ChangedMaps(IReadOnlyList<FaderState> before, IReadOnlyList<FaderState> after)
    {
        // A null before list reports no changes, and a list compared with the same instance cannot
        // differ from itself.
        if (before is null || ReferenceEquals(before, after)) return Array.Empty<FaderState>();

        // Almost every edit leaves the list the same length in the same order, so index-by-index is the common case.
        List<FaderState>? changed = null;
        if (before.Count == after.Count)
        {
            var sameOrder = true;
            for (var i = 0; i < after.Count; i++)
            {
                // The first id mismatch ends the positional pass, and the slower keyed pass below
                // takes over.
                if (before[i].Id != after[i].Id) { sameOrder = false; break; }
                if (!Equals(before[i], after[i])) (changed ??= new()).Add(after[i]);
            }
            if (sameOrder) return changed ?? (IReadOnlyList<FaderState>)Array.Empty<FaderState>();

            // Anything found by the positional pass is discarded so the keyed pass cannot report a
            // fader twice.
            changed = null;
        }

        var prior = new Dictionary<Guid, FaderState>(before.Count);
        // If before holds a duplicate id, its last occurrence is the one compared.
        foreach (var fader in before) prior[fader.Id] = fader;

        // Faders present only in after, or only in before, are never reported.
        foreach (var fader in after)
            if (prior.TryGetValue(fader.Id, out var before_) && !Equals(before_, fader)) (changed ??= new()).Add(fader);

        return changed ?? (IReadOnlyList<FaderState>)Array.Empty<FaderState>();
    }

    /// <summary>
    /// Only the MIDI and VST mapping fields and SoundLevel are compared, so a change to any other
    /// fader field does not count as changed.
    /// </summary>
    private static bool Equals(FaderState a, FaderState b) =>
        ReferenceEquals(a, b)
        || (a.MidiEventType == b.MidiEventType && a.MidiEventChannel == b.MidiEventChannel
            && a.MidiEventId == b.MidiEventId && a.VstId == b.VstId && a.SoundLevel == b.SoundLevel);
}
