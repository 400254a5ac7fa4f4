using RALBENOR.Data.Enums;

namespace RALBENOR.Data.Models.State;

/// <summary>
/// What Live mode changes on top of the committed show: per-fader bindings (MIDI, VST, audio) and
/// oscillators, keyed by fader and kind, and by oscillator id. A cleared entry (tombstone) hides the
/// committed binding or oscillator while Live lasts; leaving Live either drops the layer or carries
/// its entries into the show.
/// </summary>
public sealed record LiveAutomationLayer
{
    public ImmutableListWithValueSemantics<LiveBindSnapshot> Binds { get; init; } = [];

    public ImmutableListWithValueSemantics<LiveOscillatorEntry> Oscillators { get; init; } = [];

    public bool IsEmpty => Binds.Count == 0 && Oscillators.Count == 0;

    /// <summary>
    /// The live entry of this kind for the fader, cleared ones included.
    /// </summary>
    public bool TryGetBind(Guid faderId, LiveAutomationKind kind, out LiveBindEntry entry)
    {
        foreach (LiveBindSnapshot bind in Binds)
        {
            if (bind.FaderId == faderId && bind.Entry.Kind == kind)
            {
                entry = bind.Entry;
                return true;
            }
        }

        entry = default;
        return false;
    }

    /// <summary>
    /// Sets the fader's entry of the entry's kind, replacing an earlier one of that kind.
    /// </summary>
    public LiveAutomationLayer WithBind(Guid faderId, LiveBindEntry entry) =>
        this with
        {
            Binds = new ImmutableListWithValueSemantics<LiveBindSnapshot>(Binds
                .Where(b => !(b.FaderId == faderId && b.Entry.Kind == entry.Kind))
                .Append(new LiveBindSnapshot { FaderId = faderId, Entry = entry })),
        };

    /// <summary>
    /// Marks the fader's binding of this kind as cleared for the rest of Live.
    /// </summary>
    public LiveAutomationLayer WithBindCleared(Guid faderId, LiveAutomationKind kind) =>
        WithBind(faderId, LiveBindEntry.Tombstone(kind));

    /// <summary>
    /// Drops every live binding of the given faders, so they show their committed bindings again.
    /// </summary>
    public LiveAutomationLayer WithFadersCleared(IReadOnlyCollection<Guid> faderIds)
    {
        if (!Binds.Any(b => faderIds.Contains(b.FaderId)))
        {
            return this;
        }

        return this with
        {
            Binds = new ImmutableListWithValueSemantics<LiveBindSnapshot>(Binds.Where(b => !faderIds.Contains(b.FaderId))),
        };
    }

    /// <summary>
    /// Sets the live oscillator of this id, replacing an earlier entry for it.
    /// </summary>
    public LiveAutomationLayer WithOscillator(OscillatorState state) =>
        WithOscillatorEntry(new LiveOscillatorEntry { OscId = state.Id, State = state });

    /// <summary>
    /// Removes the oscillator for the rest of Live (a tombstone, so a committed one stops too).
    /// </summary>
    public LiveAutomationLayer WithOscillatorRemoved(Guid oscillatorId) =>
        WithOscillatorEntry(new LiveOscillatorEntry { OscId = oscillatorId, IsCleared = true });

    /// <summary>
    /// Clears every live oscillator: the ones added in Live are dropped and the committed ones
    /// (given by id) are stopped by tombstones.
    /// </summary>
    public LiveAutomationLayer WithOscillatorsCleared(IReadOnlyCollection<Guid> committedOscillatorIds) =>
        this with
        {
            Oscillators = new ImmutableListWithValueSemantics<LiveOscillatorEntry>(committedOscillatorIds
                .Distinct()
                .Select(id => new LiveOscillatorEntry { OscId = id, IsCleared = true })),
        };

    /// <summary>
    /// The oscillators as Live runs them: the committed ones with their live entries applied
    /// (cleared ones left out), followed by the ones added in Live.
    /// </summary>
    public IReadOnlyList<OscillatorState> ProjectOscillators(IEnumerable<OscillatorState> committed)
    {
        if (Oscillators.Count == 0)
        {
            return committed as IReadOnlyList<OscillatorState> ?? committed.ToList();
        }

        var result = new List<OscillatorState>();
        var seen = new HashSet<Guid>();
        foreach (OscillatorState oscillator in committed)
        {
            seen.Add(oscillator.Id);
            if (TryGetOscillator(oscillator.Id, out LiveOscillatorEntry entry))
            {
                if (!entry.IsCleared)
                {
                    result.Add(entry.State);
                }
            }
            else
            {
                result.Add(oscillator);
            }
        }

        foreach (LiveOscillatorEntry entry in Oscillators)
        {
            if (!entry.IsCleared && !seen.Contains(entry.OscId))
            {
                result.Add(entry.State);
            }
        }

        return result;
    }

    private bool TryGetOscillator(Guid oscillatorId, out LiveOscillatorEntry entry)
    {
        foreach (LiveOscillatorEntry candidate in Oscillators)
        {
            if (candidate.OscId == oscillatorId)
            {
                entry = candidate;
                return true;
            }
        }

        entry = default;
        return false;
    }

    private LiveAutomationLayer WithOscillatorEntry(LiveOscillatorEntry entry) =>
        this with
        {
            Oscillators = new ImmutableListWithValueSemantics<LiveOscillatorEntry>(Oscillators
                .Where(o => o.OscId != entry.OscId)
                .Append(entry)),
        };
}
