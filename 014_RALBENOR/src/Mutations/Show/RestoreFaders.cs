/*
 * Builds, combines, narrows and applies undo records for fader edits. Undoing compares a write
 * against the show state from before it and records, for the active program, the overrides, fader
 * states, virtual dimmer values and palette links that the write would change. It also records
 * every channel that shares a linked palette family. After merges two such records, and Only cuts
 * one down to chosen attribute keys. Apply then rewrites one program in one bank from the stored
 * entries and returns the same bank and program instances when nothing differs.
 */
using System.Collections.Immutable;

using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Models.State;
using RALBENOR.Utils;

using FaderTarget =
    (RALBENOR.Data.Fixtures.FixtureRecord Fixture,
     RALBENOR.Data.Fixtures.ChannelRecord Channel);

namespace RALBENOR.Mutations.Show;

/// <summary>
/// Restores the stored fader, virtual dimmer and palette-link values of a
/// program: the undo of a fader move.
/// </summary>
public sealed record RestoreFaders(
    Guid                                     ProgramId,
    Guid                                     BankId,
    IReadOnlyList<RestoredFader>             Faders,
    IReadOnlyList<RestoredDimmer>            VirtualDimmers,
    IReadOnlyDictionary<PaletteLinkKey, Guid> Links)
    : IProgramTargetedMutation, IDivisiblePerformanceShowMutation
{
    public string Description => "Undo fader move";

    /// <summary>
    /// Counts keyed faders and every virtual dimmer, without duplicates; the keyless palette-member
    /// faders added by Undoing are left out.
    /// </summary>
    public IEnumerable<AttributeKey> Touches =>
        Faders.Where(f => f.Key is not null).Select(f => f.Key!.Value)
              .Concat(VirtualDimmers.Select(d => d.Key)).Distinct();

    /// <summary>
    /// The channels of the keyed faders this restore touches, grouped by
    /// their key.
    /// </summary>
    internal ILookup<AttributeKey, Guid> TouchedChannelsByKey() =>
        Faders.Where(f => f.Key is not null).ToLookup(f => f.Key!.Value, f => f.ChannelId);

    /// <summary>
    /// The restore undoing <paramref name="write"/> on <paramref name="before"/>:
    /// what each changed fader, virtual dimmer and palette link of the active
    /// program held beforehand; null when there is no active program or
    /// nothing to restore.
    /// </summary>
    public static RestoreFaders? Undoing(
        IShowMutation write, ShowState before,
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures)
    {
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(fixtures);

        // Only the active program is captured, and its id and the active bank id become the target
        // of Apply.
        ProgramState? program = before.ActiveProgram;
        if (program is null) return null;
        (IReadOnlyList<FaderFlush> flushes, IReadOnlyList<VirtualDimmerFlush> dimmerFlushes) =
            FaderEditBundle.SplitWrite(write);

        // States are matched by the same guid as a flush's channel id; if two states share an id,
        // the later one is kept.
        var stateById = new Dictionary<Guid, FaderState>(program.States.Count);
        foreach (FaderState state in program.States) stateById[state.Id] = state;

        // Resolve each written channel to its fixture and channel in the rig.
        Dictionary<Guid, FaderTarget> byChannel = ResolveTargets(
            fixtures, flushes.Select(flush => flush.ChannelId));

        var faders = new Dictionary<Guid, RestoredFader>();
        var links = new Dictionary<PaletteLinkKey, Guid>();
        foreach (FaderFlush flush in flushes)
        {
            // A flush with no channel or no fields wrote nothing, and a channel missing from the
            // rig cannot be placed in a palette family, so both are skipped.
            if (flush.ChannelId == Guid.Empty || flush.Fields == FaderFields.None) continue;
            if (!byChannel.TryGetValue(flush.ChannelId, out FaderTarget target)) continue;

            bool overridden = program.Overrides.TryGetValue(flush.ChannelId, out FaderProgramData? overrideData);
            bool customized = stateById.TryGetValue(flush.ChannelId, out FaderState? state);
            // A channel with neither an override nor a stored state has no program value to put
            // back, so it gets no entry.
            if (!overridden && !customized) continue;

            (FixtureRecord fixture, ChannelRecord channel) = target;
            // The link is keyed by fixture and the channel function's palette family; the holder
            // it had before is recorded so that Apply can set it back.
            var key = new PaletteLinkKey(fixture.Id, channel.Metadata.Function.PaletteFamily());
            bool paletted = program.PaletteLinks.TryGetValue(key, out Guid holder);
            if (paletted) links[key] = holder;

            FaderProgramData current = overridden ? overrideData! : FaderProgramData.FromFaderState(state!);
            // The current value, with the override preferred over the state, has the flush's
            // fields copied onto it. If the result equals the current value and no link is
            // involved, the write changed nothing. For a channel flushed twice, the later flush's
            // entry replaces the earlier one.
            if (paletted || !current.CopyFrom(flush.Data, flush.Fields).Equals(current))
                faders[flush.ChannelId] = new RestoredFader(
                    flush.ChannelId, fixture.Id,
                    overridden ? overrideData : null, state, flush.Key);
        }

        var dimmers = new List<RestoredDimmer>();
        foreach (VirtualDimmerFlush flush in dimmerFlushes)
        {
            var key = new PaletteLinkKey(flush.FixtureId, AttributeCategory.Intensity);
            bool paletted = program.PaletteLinks.TryGetValue(key, out Guid holder);
            if (paletted) links[key] = holder;

            bool custom = program.VirtualDimmerValues.TryGetValue(flush.FixtureId, out byte stored);
            // Stored 128 and flushed 128 gives no entry unless the fixture is linked. Stored 128
            // and flushed 200 gives an entry holding 128. With no stored value the entry holds
            // null, which Apply turns into a removal.
            if (paletted || !custom || stored != flush.Value)
                dimmers.Add(new RestoredDimmer(flush.FixtureId, custom ? stored : null));
        }

        // Channels of a linked palette family that the edit did not write are
        // restored as palette members too.
        foreach (PaletteLinkKey holderKey in links.Keys)
        {
            var instance = fixtures.GetValueOrDefault(holderKey.FixtureId);
            if (instance is null) continue;
            foreach (ChannelRecord channel in instance.Channels)
            {
                // Channels already recorded keep their keyed entry; the rest of the family get
                // keyless entries holding their override or null and their state or null.
                if (channel.Metadata.Function.PaletteFamily() != holderKey.Family
                    || faders.ContainsKey(channel.Id)) continue;
                bool overridden = program.Overrides.TryGetValue(channel.Id, out FaderProgramData? data);
                stateById.TryGetValue(channel.Id, out FaderState? state);
                faders[channel.Id] = new RestoredFader(
                    channel.Id, instance.Id, overridden ? data : null, state, null);
            }
            // An intensity link also restores the fixture's dimmer, but only when a value is
            // stored and the fixture is not already listed.
            if (holderKey.Family == AttributeCategory.Intensity
                && dimmers.All(dimmer => dimmer.FixtureId != holderKey.FixtureId)
                && program.VirtualDimmerValues.TryGetValue(holderKey.FixtureId, out byte stored))
                dimmers.Add(new RestoredDimmer(holderKey.FixtureId, stored));
        }

        // An empty dictionary or list in every part means there is nothing to undo, so the result
        // is null.
        return faders.Count == 0 && dimmers.Count == 0 && links.Count == 0
            ? null
            : new RestoreFaders(program.Id, before.ActiveBankId,
                                [.. faders.Values],
                                dimmers,
                                links);
    }

    /// <summary>
    /// Composes this undo with an earlier one: where both restore the same
    /// channel, fixture or link, the earlier entry's value wins.
    /// </summary>
    public RestoreFaders After(RestoreFaders earlier)
    {
        ArgumentNullException.ThrowIfNull(earlier);
        // The earlier record's entries come first, and this one's are added only for channels,
        // fixtures or link keys the earlier one lacks. If earlier restores channel A and this
        // restores A and B, A comes from earlier and B from this.
        var faders = new List<RestoredFader>(earlier.Faders);
        faders.AddRange(Faders.Where(f => earlier.Faders.All(
            e => e.ChannelId != f.ChannelId)));
        var dimmers = new List<RestoredDimmer>(earlier.VirtualDimmers);
        dimmers.AddRange(VirtualDimmers.Where(d => earlier.VirtualDimmers.All(
            e => e.FixtureId != d.FixtureId)));
        var links = new Dictionary<PaletteLinkKey, Guid>(earlier.Links);
        foreach (KeyValuePair<PaletteLinkKey, Guid> link in Links)
            links.TryAdd(link.Key, link.Value);
        // Because the result starts from earlier, its program and bank ids are earlier's.
        return earlier with { Faders = faders, VirtualDimmers = dimmers, Links = links };
    }

    /// <summary>
    /// This restore cut to the keyed entries <paramref name="keeps"/> accepts,
    /// with the keyless entries and links of their fixtures; itself when all
    /// keyed entries are kept, null when none is.
    /// </summary>
    public IPerformanceShowMutation? Only(Func<AttributeKey, bool> keeps)
    {
        var keptFaders = Faders.Where(f => f.Key is { } key && keeps(key)).ToList();
        var keptDimmers = VirtualDimmers.Where(d => keeps(d.Key)).ToList();
        // If every keyed entry is kept, the record is returned unchanged, keyless entries
        // included.
        if (keptFaders.Count + keptDimmers.Count
            == Faders.Count(f => f.Key is not null) + VirtualDimmers.Count)
            return this;
        // If no keyed entry is kept, the result is null even when keyless entries remain.
        if (keptFaders.Count == 0 && keptDimmers.Count == 0) return null;

        // Fixtures of kept entries decide which keyless faders and links survive. With F1 kept and
        // F2 not, F2's palette members and links are dropped.
        var keptFixtures = keptFaders.Select(f => f.FixtureId)
            .Concat(keptDimmers.Select(d => d.FixtureId)).ToHashSet();
        return this with
        {
            // Keyless entries of kept fixtures stay with them.
            Faders = [.. keptFaders, .. Faders.Where(f => f.Key is null && keptFixtures.Contains(f.FixtureId))],
            VirtualDimmers = keptDimmers,
            Links = Links.Where(link => keptFixtures.Contains(link.Key.FixtureId))
                .ToDictionary(link => link.Key, link => link.Value),
        };
    }

    public ShowState Apply(ShowState state) => state.WithUpdatedBank(BankId, Apply);

    private BankState Apply(BankState bank)
    {
        // Finds the first program with the stored id; if it is gone from the bank, the bank comes
        // back unchanged.
        var index = -1;
        for (var i = 0; i < bank.Programs.Count; i++)
            if (bank.Programs[i].Id == ProgramId) { index = i; break; }
        if (index < 0) return bank;

        ProgramState program = Apply(bank.Programs[index]);
        // A new bank is built only when the program instance changed.
        return ReferenceEquals(program, bank.Programs[index])
            ? bank
            : bank with { Programs = bank.Programs.SetItem(index, program).WithValueSemantics() };
    }

    private ProgramState Apply(ProgramState program)
    {
        ImmutableDictionary<Guid, FaderProgramData>.Builder overrides = program.Overrides.ToBuilder();
        foreach (RestoredFader fader in Faders)
        {
            // A null override means the channel had none beforehand, so any override set since is
            // removed.
            if (fader.Data is null) overrides.Remove(fader.ChannelId);
            else overrides[fader.ChannelId] = fader.Data;
        }

        // Restored states only replace states at existing positions with the same id. A channel
        // whose state is absent gets none added, and a null State leaves the current one in place.
        ImmutableListWithValueSemantics<FaderState> states = program.States;
        var restored = new Dictionary<Guid, FaderState>(Faders.Count);
        foreach (RestoredFader fader in Faders)
            if (fader.State is not null) restored[fader.ChannelId] = fader.State;
        for (var i = 0; i < states.Count; i++)
            if (restored.TryGetValue(states[i].Id, out FaderState? state) && !Equals(state, states[i]))
                states = states.SetItem(i, state).WithValueSemantics();

        ImmutableDictionary<Guid, byte>.Builder dimmers = program.VirtualDimmerValues.ToBuilder();
        foreach (RestoredDimmer dimmer in VirtualDimmers)
            if (dimmer.Value is byte value) dimmers[dimmer.FixtureId] = value;
            else dimmers.Remove(dimmer.FixtureId);

        ImmutableDictionary<Guid, FaderProgramData> overridesResult = overrides.ToImmutable();
        ImmutableDictionary<Guid, byte> dimmersResult = dimmers.ToImmutable();
        // Stored holders overwrite the current holders, and links not named in the record are left
        // as they are.
        ImmutableDictionary<PaletteLinkKey, Guid> linksResult = program.PaletteLinks.SetItems(Links);
        // Each result is compared by reference with its input, so the program is returned
        // unchanged when none of the four parts is a new instance.
        if (ReferenceEquals(overridesResult, program.Overrides)
            && ReferenceEquals(states, program.States)
            && ReferenceEquals(dimmersResult, program.VirtualDimmerValues)
            && ReferenceEquals(linksResult, program.PaletteLinks))
            return program;

        return program with
        {
            Overrides = overridesResult,
            States = states,
            VirtualDimmerValues = dimmersResult,
            PaletteLinks = linksResult,
        };
    }

    /// <summary>Resolves each channel id to its rigged fixture and channel; unresolved ids are left out.</summary>
    private static Dictionary<Guid, FaderTarget> ResolveTargets(
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures, IEnumerable<Guid> channelIds)
    {
        // The set removes repeated ids and lets an empty request return without scanning the rig.
        var wanted = channelIds.ToHashSet();
        var result = new Dictionary<Guid, FaderTarget>(wanted.Count);
        if (wanted.Count == 0) return result;

        // Every channel of every fixture is visited once; if the same channel id appears under two
        // fixtures, the one enumerated last wins.
        foreach (FixtureRecord instance in fixtures.Values)
            foreach (ChannelRecord channel in instance.Channels)
                if (wanted.Contains(channel.Id))
                    result[channel.Id] = (instance, channel);
        return result;
    }
}
