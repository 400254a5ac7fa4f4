using System.Collections.Immutable;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Palettes;
using RALBENOR.Utils;

namespace RALBENOR.Data.Models.State.Palettes;

/// <summary>
/// Keeping each program's <see cref="PaletteLinks"/> consistent with its stored
/// values. Pure functions: every method returns a changed <i>copy</i>, or the very
/// instance it was given when there is nothing to change.
/// </summary>
public static class PaletteLinks
{
    /// <summary>
    /// The values a palette gives a fixture's family, or <i>null</i> when the
    /// palette is not among <paramref name="palettes"/>.
    /// </summary>
    public static IReadOnlyDictionary<Guid, byte>? Resolve(
        IReadOnlyList<PaletteState> palettes,
        Guid paletteId,
        AttributeCategory family,
        FixtureRecord fixture,
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures)
    {
        // The first palette with a matching id wins.
        foreach (PaletteState p in palettes)
            if (p.Id == paletteId)
                return PaletteResolver.Resolve(
                    p, family, fixture, fixtures, out _);

        return null;
    }

    /// <summary>
    /// Re-plays every program's links against the palettes as they were before a
    /// change: a link whose palette no longer resolves is unlinked and keeps the
    /// values it used to give, and values the palette no longer covers stay stored.
    /// </summary>
    public static ShowState SettleUnreachable(
        ShowState state, IReadOnlyList<PaletteState> palettesBefore,
        IReadOnlyCollection<FixtureRecord> fixtures)
    {
        var by = Fold(fixtures);
        // The same fixture map serves as both before and after, so only the palette change is
        // replayed.
        return WithLinksReplayed(state, palettesBefore, by, by, null, null);
    }

    // -------------------------------------------------------------------
    // Loading
    // -------------------------------------------------------------------

    extension(ShowState state)
    {
        /// <summary>
        /// Swaps in a file's palettes and re-plays each program's links against
        /// them, then plays the active program's linked values. A link the
        /// <paramref name="baseline"/> show already held to the same palette is
        /// left as it is. Returns the same instance when the palettes are the
        /// same.
        /// </summary>
        public ShowState WithReplayedPalettes(
            ImmutableListWithValueSemantics<PaletteState> palettes,
            ShowState baseline,
            IReadOnlyCollection<FixtureRecord> fixtures)
        {
            ArgumentNullException.ThrowIfNull(palettes);
            ArgumentNullException.ThrowIfNull(baseline);
            // A reference check, not value equality: a value-equal but distinct list still gets
            // replayed.
            if (ReferenceEquals(state.Palettes, palettes))
                return state;

            // Program ids may repeat across banks, and the first program with each id supplies the
            // baseline links.
            var linkedBefore = baseline.Banks
                .SelectMany(b => b.Programs)
                .GroupBy(p => p.Id)
                .ToDictionary(
                    g => g.Key,
                    g => g.First().PaletteLinks);

            var byFixture = Fold(fixtures);

            ShowState loaded = state with { Palettes = palettes };

            // The links are replayed against the outgoing palettes, so a load that removes or
            // narrows a palette keeps what the show used to play. The active program's linked
            // values are played only after that.
            return WithLinkedValuesPlayed(
                WithLinksReplayed(loaded, state.Palettes, byFixture, byFixture, null,
                    (programId, key, paletteId) =>
                        linkedBefore.TryGetValue(programId, out var links)
                        && links.TryGetValue(key, out Guid was)
                        && was == paletteId),
                fixtures);
        }
    }

    internal static ShowState WithClonesReplayed(
        ShowState state,
        IReadOnlyList<PaletteState> palettesBefore,
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures,
        IReadOnlyList<FixtureCloneMap> clones) =>
        WithLinksReplayed(state, palettesBefore, fixtures, fixtures, clones, null);

    internal static ShowState WithPalettesReplayed(
        ShowState state,
        IReadOnlyList<PaletteState> palettesBefore,
        IReadOnlyDictionary<Guid, FixtureRecord> fixturesBefore,
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures) =>
        WithLinksReplayed(state, palettesBefore, fixturesBefore, fixtures, null, null);

    /// <summary>
    /// Unlinks the given keys of a program, keeping as stored values what
    /// <paramref name="resolve"/> gives for each link.
    /// </summary>
    internal static ProgramState WithKeysMadePlain(
        ProgramState program,
        IEnumerable<PaletteLinkKey> keys,
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures,
        Func<PaletteLinkKey, Guid, IReadOnlyDictionary<Guid, byte>?> resolve)
    {
        List<Kept> kept = [];
        // Distinct keeps a key passed twice from being added twice. Keys the program does not link
        // are skipped.
        foreach (PaletteLinkKey key in keys.Distinct())
        {
            if (!program.PaletteLinks.TryGetValue(key, out Guid paletteId))
                continue;

            FixtureRecord? fixture = fixtures.GetValueOrDefault(key.FixtureId);
            // An unknown fixture is still unlinked, but it contributes no stored values.
            kept.Add(new(key, fixture, fixture is null ? null : resolve(key, paletteId), true));
        }

        return ReplayedThroughProgram(program, kept, fixtures);
    }

    /// <remarks>A link whose palette no longer resolves is unlinked and keeps the
    /// values it resolved to before; values the palette resolved to before but no
    /// longer covers are written as stored values. A link the
    /// <paramref name="seam"/> accepts is left alone.</remarks>
    private static ShowState WithLinksReplayed(
        ShowState state,
        IReadOnlyList<PaletteState> palettesBefore,
        IReadOnlyDictionary<Guid, FixtureRecord> fixturesBefore,
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures,
        IReadOnlyList<FixtureCloneMap>? clones,
        Func<Guid, PaletteLinkKey, Guid, bool>? seam = null)
    {
        // Clones with an empty source are ignored. For a clone listed more than once, the last
        // entry wins.
        var clonesByFixture = clones is null
            ? null
            : clones
                .Where(c => c.SourceFixtureId != Guid.Empty)
                .GroupBy(c => c.CloneFixtureId)
                .ToDictionary(g => g.Key, g => g.Last());

        return state.TransformPrograms(prog =>
        {
            if (prog.PaletteLinks.IsEmpty)
                return prog;

            List<Kept>? replayed = null;
            foreach ((PaletteLinkKey key, Guid paletteId) in prog.PaletteLinks)
            {
                // A link the seam accepts, or whose fixture is gone, is skipped and stays linked
                // unchanged.
                if ((seam?.Invoke(prog.Id, key, paletteId) ?? false)
                    || !fixtures.TryGetValue(key.FixtureId, out FixtureRecord? fixture))
                    continue;

                IReadOnlyDictionary<Guid, byte>? values = Resolve(
                    state.Palettes, paletteId, key.Family, fixture, fixtures);

                // The "before" values use the old fixture record when there is one, so a fixture
                // whose channels changed is still resolved as it was. A clone mapping takes
                // precedence and maps the source's old values onto the clone.
                IReadOnlyDictionary<Guid, byte>? before =
                    clonesByFixture is not null && clonesByFixture.TryGetValue(key.FixtureId, out var map)
                        ? ReplayedThroughClone(palettesBefore, paletteId, key.Family, map, fixturesBefore)
                        : Resolve(palettesBefore, paletteId, key.Family,
                            fixturesBefore.GetValueOrDefault(key.FixtureId) ?? fixture, fixturesBefore);

                // A palette that no longer resolves drops the link, but its old values are written
                // as stored values so the output does not jump.
                if (values is null)
                    (replayed ??= []).Add(new(key, fixture, before, Unlink: true));
                else if (before is not null)
                {
                    // The link is kept, and only the channels the palette stopped covering are
                    // pinned to their old values. When it still covers everything, the program is
                    // left untouched.
                    IReadOnlyDictionary<Guid, byte>? stored = Missing(before, values);
                    if (stored is not null)
                        (replayed ??= []).Add(new(key, fixture, stored, false));
                }
            }

            return replayed is null ? prog : ReplayedThroughProgram(prog, replayed, fixtures);
        });
    }

    /// <summary>
    /// Applying kept links to a program: an unlinked key leaves its links, and the
    /// kept values are written as stored overrides and dimmer levels.
    /// </summary>
    private static ProgramState ReplayedThroughProgram(
        ProgramState a, IReadOnlyList<Kept> links,
        IReadOnlyDictionary<Guid, FixtureRecord> by)
    {
        ImmutableDictionary<PaletteLinkKey, Guid> linksOut = a.PaletteLinks;
        ImmutableDictionary<Guid, FaderProgramData> overrides = a.Overrides;
        ImmutableDictionary<Guid, byte> dimmers = a.VirtualDimmerValues;
        ProgramChannelValues? after = null;
        foreach (Kept rl in links)
        {
            (PaletteLinkKey key, FixtureRecord? fixture, IReadOnlyDictionary<Guid, byte>? values, bool unlink) = rl;
            // The unlink is applied even when there are no values to write, so an unresolvable
            // link is still removed.
            if (unlink)
                linksOut = linksOut.Remove(key);
            if (fixture is null || values is null)
                continue;

            // Built with no palettes, so Stored gives what the program holds apart from any link;
            // the linked value is then laid over it with only Value changed.
            after ??= new ProgramChannelValues(a, Array.Empty<PaletteState>(), by);

            foreach (ChannelRecord channel in fixture.Channels)
                if (values.TryGetValue(channel.Id, out byte v))
                    overrides = overrides.SetItem(channel.Id,
                        after.Stored(fixture, channel) with { Value = v });
            // The dimmer level is keyed in the values by the fixture's virtual dimmer fader id,
            // and is stored by fixture id.
            if (values.TryGetValue(VirtualDimmer.FaderId(fixture.Id), out byte d))
                dimmers = dimmers.SetItem(fixture.Id, d);
        }

        // When nothing was written, the same instance comes back, so callers' reference checks see
        // no change.
        if (ReferenceEquals(linksOut, a.PaletteLinks)
            && ReferenceEquals(overrides, a.Overrides)
            && ReferenceEquals(dimmers, a.VirtualDimmerValues))
            return a;

        return a with
        {
            PaletteLinks = linksOut,
            Overrides = overrides,
            VirtualDimmerValues = dimmers,
        };
    }

    /// The entries of <paramref name="a"/> whose keys <paramref name="b"/> lacks,
    /// or null when there are none.
    private static IReadOnlyDictionary<Guid, byte>? Missing(
        IReadOnlyDictionary<Guid, byte> a, IReadOnlyDictionary<Guid, byte> b)
    {
        Dictionary<Guid, byte>? missing = null;
        foreach ((Guid id, byte value) in a)
            if (!b.ContainsKey(id))
                (missing ??= [])[id] = value;
        return missing;
    }

    /// Resolves a palette for a clone's source fixture and maps the values onto the
    /// clone's own channels and its dimmer; null when the source is unknown or the
    /// palette does not resolve.
    private static IReadOnlyDictionary<Guid, byte>? ReplayedThroughClone(
        IReadOnlyList<PaletteState> palettes, Guid paletteId, AttributeCategory family,
        FixtureCloneMap map, IReadOnlyDictionary<Guid, FixtureRecord> by)
    {
        // A clone whose source is unknown, or whose palette does not resolve, yields null. The
        // caller then treats the link as unresolvable before.
        if (!by.TryGetValue(map.SourceFixtureId, out FixtureRecord? source)
            || Resolve(palettes, paletteId, family, source, by) is not { } values)
            return null;

        Dictionary<Guid, byte> stored = [];
        foreach (ChannelCloneMap channel in map.Channels)
            if (values.TryGetValue(channel.SourceChannelId, out byte v))
                stored[channel.CloneChannelId] = v;
        if (values.TryGetValue(VirtualDimmer.FaderId(source.Id), out byte d))
            stored[VirtualDimmer.FaderId(map.CloneFixtureId)] = d;
        return stored;
    }

    /// <summary>
    /// Unlinks the families of the active program that a hand write touches: the
    /// families of the written channels, and Intensity for the written dimmers.
    /// </summary>
    public static ShowState WithHandWritesUnlinked(
        this ShowState state,
        IReadOnlyDictionary<Guid, FixtureRecord>? fixtures,
        IEnumerable<Guid> channelIds,
        IEnumerable<Guid>? dimmerFixtureIds = null)
    {
        ProgramState? show = state.ActiveProgram;
        if (show is null || show.PaletteLinks.IsEmpty)
            return state;

        // Null fixtures are allowed only when there is nothing to unlink. Otherwise this throws
        // instead of guessing.
        if (fixtures is null)
            throw new InvalidOperationException(
                "A hand write to a program with palette links needs the fixtures; dispatch it through the mutation dispatcher.");

        HashSet<PaletteLinkKey>? keys = null;
        HashSet<Guid>? written = null;
        // The enumerable is read once into a set. With no channel ids, only the dimmer keys are
        // considered.
        foreach (Guid id in channelIds)
            (written ??= []).Add(id);

        if (written is not null)
            foreach (FixtureRecord fixture in fixtures.Values)
                foreach (ChannelRecord channel in fixture.Channels)
                {
                    if (!written.Contains(channel.Id))
                        continue;

                    // A written channel unlinks its whole family on that fixture, and only if that
                    // family is linked.
                    PaletteLinkKey key = new(fixture.Id, channel.Metadata.Function.PaletteFamily());
                    if (show.PaletteLinks.ContainsKey(key))
                        (keys ??= []).Add(key);
                }

        foreach (Guid fixtureId in dimmerFixtureIds ?? [])
        {
            PaletteLinkKey key = new(fixtureId, AttributeCategory.Intensity);
            if (show.PaletteLinks.ContainsKey(key))
                (keys ??= []).Add(key);
        }

        // WithFamiliesMadePlain is called with the active program's id.
        return keys is null
            ? state
            : state.WithFamiliesMadePlain(show.Id, keys, fixtures);
    }

    /// <summary>
    /// Plays the active program's links into its stored fader values.
    /// </summary>
    public static ShowState WithLinkedValuesPlayed(
        this ShowState state, IReadOnlyCollection<FixtureRecord> fixtures)
    {
        ProgramState? active = state.ActiveProgram;
        if (active is null || active.PaletteLinks.IsEmpty)
            return state;

        ProgramState played = WithLinkedValuesPlayed(active, state.Palettes, Fold(fixtures));
        return ReferenceEquals(played, active) ? state : state.WithProgram(played);
    }

    /// <summary>
    /// Plays a program's links into its stored fader values; returns the same
    /// program when nothing changes.
    /// </summary>
    public static ProgramState WithLinkedValuesPlayed(
        ProgramState program,
        IReadOnlyList<PaletteState> palettes,
        IReadOnlyDictionary<Guid, FixtureRecord> fixtures)
    {
        if (program.PaletteLinks.IsEmpty)
            return program;

        ProgramChannelValues played = new(program, palettes, fixtures);
        Dictionary<Guid, int>? byId = null;
        Dictionary<int, int>? byAddress = null;
        ImmutableListWithValueSemantics<FaderState> states = program.States;
        foreach (PaletteLinkKey key in program.PaletteLinks.Keys)
        {
            if (!fixtures.TryGetValue(key.FixtureId, out FixtureRecord? fixture))
                continue;

            foreach (ChannelRecord channel in fixture.Channels)
            {
                if (channel.Metadata.Function.PaletteFamily() != key.Family)
                    continue;

                if (byId is null)
                    (byId, byAddress) = Index(program.States);

                // A fader is matched by channel id first, then by DMX address. A channel with
                // neither match is skipped.
                if (!byId.TryGetValue(channel.Id, out int index)
                    && !byAddress!.TryGetValue(
                        FaderState.DmxAddressOf(fixture, channel), out index))
                    continue;

                double value = played.For(fixture, channel).Value;
                // Only faders whose value differs are replaced, so an unchanged program keeps its
                // States instance.
                if (states[index].Value != value)
                    states = states.SetItem(index, states[index] with { Value = value }).WithValueSemantics();
            }
        }

        return ReferenceEquals(states, program.States)
            ? program
            : program with { States = states };
    }

    // -------------------------------------------------------------------
    // The show's file form
    // -------------------------------------------------------------------

    /// <summary>
    /// The show's banks as the file records them: each program's links played
    /// into its stored values, and each program's dimmer levels resolved.
    ///
    /// Returns the show's <i>same</i> banks when nothing changes.
    /// </summary>
    public static ImmutableListWithValueSemantics<BankState> BanksForFile(
        ShowState show, IEnumerable<FixtureRecord> fixtures)
    {
        ArgumentNullException.ThrowIfNull(show);

        IReadOnlyDictionary<Guid, FixtureRecord> by = Fold(fixtures);
        ImmutableListWithValueSemantics<BankState> banks = show.Banks;
        for (int b = 0; b < banks.Count; b++)
        {
            BankState bank = banks[b];
            ImmutableListWithValueSemantics<ProgramState> programs = bank.Programs;
            for (int p = 0; p < programs.Count; p++)
            {
                ProgramState played = WithLinkedValuesPlayed(programs[p], show.Palettes, by);
                // Dimmer levels are resolved from the original program with the palettes included,
                // not from the played copy.
                ProgramChannelValues values = new(programs[p], show.Palettes, by);

                var dimmers = values.VirtualDimmerLevels();
                // Any dimmer dictionary that is not the same instance replaces the stored one,
                // even when its contents are equal.
                if (!ReferenceEquals(dimmers, played.VirtualDimmerValues))
                    played = played with { VirtualDimmerValues = dimmers };

                // Banks and programs are replaced only where something changed. Otherwise the
                // show's same banks come back.
                if (!ReferenceEquals(played, programs[p]))
                    programs = programs.SetItem(p, played).WithValueSemantics();
            }

            if (!ReferenceEquals(programs, bank.Programs))
                banks = banks.SetItem(b, bank with { Programs = programs }).WithValueSemantics();
        }

        return banks;
    }

    // -------------------------------------------------------------------
    // One program's rules
    // -------------------------------------------------------------------

    internal static ProgramState WithCleanedPalettes(ProgramState a, IReadOnlyList<PaletteState> existing)
    {
        if (a.PaletteLinks.IsEmpty)
            return a;

        // A link whose palette id is not among the existing palettes is dropped. Its stored values
        // are left as they are.
        HashSet<Guid> ids = [.. existing.Select(p => p.Id)];

        ImmutableDictionary<PaletteLinkKey, Guid> links = a.PaletteLinks;
        foreach ((PaletteLinkKey key, Guid pid) in a.PaletteLinks)
            if (!ids.Contains(pid))
                links = links.Remove(key);

        return ReferenceEquals(links, a.PaletteLinks)
            ? a
            : a with { PaletteLinks = links };
    }

    internal static ProgramState WithApplied(
        ProgramState a, ProgramState b, IEnumerable<PaletteLinkKey> keys,
        IReadOnlyList<PaletteState> palettes, IReadOnlyDictionary<Guid, FixtureRecord> fixtures)
    {
        ImmutableDictionary<PaletteLinkKey, Guid> links = a.PaletteLinks;
        ImmutableDictionary<Guid, FaderProgramData> overrides = a.Overrides;
        ImmutableDictionary<Guid, byte> dimmers = a.VirtualDimmerValues;
        List<(FixtureRecord Fixture, PaletteLinkKey Key)> relinked = [];

        foreach (PaletteLinkKey key in keys.Distinct())
        {
            // A key takes the other program's link only if that palette still exists. Otherwise
            // the link is removed.
            links = b.PaletteLinks.TryGetValue(key, out Guid pid)
                && palettes.Any(p => p.Id == pid)
                ? links.SetItem(key, pid)
                : links.Remove(key);

            // For an unknown fixture, only the link is updated, and no overrides, dimmer or faders
            // are touched.
            if (!fixtures.TryGetValue(key.FixtureId, out FixtureRecord? fixture))
                continue;

            relinked.Add((fixture, key));

            // The family's overrides come back as the other program held them.
            foreach (ChannelRecord channel in fixture.Channels)
                if (channel.Metadata.Function.PaletteFamily() == key.Family)
                    overrides = b.Overrides.TryGetValue(channel.Id, out FaderProgramData data)
                        ? overrides.SetItem(channel.Id, data)
                        : overrides.Remove(channel.Id);

            // A fixture whose dimmer does not level it is no intensity member at
            // all — re-pressing an Intensity link must not invent a dimmer.
            if (key.Family == AttributeCategory.Intensity && fixture.HasVirtualDimmer)
                dimmers = b.VirtualDimmerValues.TryGetValue(fixture.Id, out byte d)
                    ? dimmers.SetItem(fixture.Id, d)
                    : dimmers.Remove(fixture.Id);
        }

        ProgramState program = a with
        {
            PaletteLinks = links,
            Overrides = overrides,
            VirtualDimmerValues = dimmers,
        };

        // The stored level comes of playing the restored links back in.
        ProgramChannelValues played = new(program, palettes, fixtures);
        // Faders are matched by channel id only here, with no address fallback.
        Dictionary<Guid, int>? byId = null;
        ImmutableListWithValueSemantics<FaderState> states = program.States;
        foreach ((FixtureRecord fixture, PaletteLinkKey key) in relinked)
            foreach (ChannelRecord channel in fixture.Channels)
            {
                if (channel.Metadata.Function.PaletteFamily() != key.Family)
                    continue;

                byId ??= Index(program.States).ById;
                if (!byId.TryGetValue(channel.Id, out int index))
                    continue;

                double value = played.For(fixture, channel).Value;
                if (states[index].Value != value)
                    states = states.SetItem(index, states[index] with { Value = value }).WithValueSemantics();
            }

        // Equality is compared by content, because SetItem and Remove can return new instances
        // holding the same entries. With nothing changed in content and faders untouched, the
        // original program is returned.
        return LinksEqual(links, a.PaletteLinks)
            && OverridesEqual(overrides, a.Overrides)
            && DimmersEqual(dimmers, a.VirtualDimmerValues)
            && ReferenceEquals(states, a.States)
            ? a
            : program with { States = states };
    }

    /// Whether two programs link the key to the same palette and hold the same
    /// overrides for every channel of the family on the fixture (and the same
    /// dimmer level for Intensity).
    internal static bool IsEquallyLinked(ProgramState a, ProgramState b, PaletteLinkKey key, FixtureRecord fixture)
    {
        // A key linked in one program but not the other is unequal. When it is linked in neither,
        // both ids are default and equal.
        if (a.PaletteLinks.TryGetValue(key, out Guid x) != b.PaletteLinks.TryGetValue(key, out Guid y)
            || x != y)
            return false;

        foreach (ChannelRecord channel in fixture.Channels)
            if (channel.Metadata.Function.PaletteFamily() == key.Family
                && !Equals(
                    a.Overrides.GetValueOrDefault(channel.Id),
                    b.Overrides.GetValueOrDefault(channel.Id)))
                return false;

        // For Intensity, a dimmer present in only one program is unequal, and so is a level that
        // differs.
        return key.Family != AttributeCategory.Intensity
            || (a.VirtualDimmerValues.TryGetValue(fixture.Id, out byte u)
                == b.VirtualDimmerValues.TryGetValue(fixture.Id, out byte v) && u == v);
    }

    private static bool LinksEqual(
        ImmutableDictionary<PaletteLinkKey, Guid> a, ImmutableDictionary<PaletteLinkKey, Guid> b) =>
        ReferenceEquals(a, b)
        || (a.Count == b.Count
            && a.All(kvp => b.TryGetValue(kvp.Key, out Guid v) && v == kvp.Value));

    private static bool OverridesEqual(
        ImmutableDictionary<Guid, FaderProgramData> a, ImmutableDictionary<Guid, FaderProgramData> b) =>
        ReferenceEquals(a, b)
        || (a.Count == b.Count
            && a.All(kvp => b.TryGetValue(kvp.Key, out var v) && Equals(kvp.Value, v)));

    private static bool DimmersEqual(
        ImmutableDictionary<Guid, byte> a, ImmutableDictionary<Guid, byte> b) =>
        ReferenceEquals(a, b)
        || (a.Count == b.Count
            && a.All(kvp => b.TryGetValue(kvp.Key, out byte v) && v == kvp.Value));

    internal static IReadOnlyDictionary<Guid, FixtureRecord> Fold(IEnumerable<FixtureRecord> fixtures)
    {
        Dictionary<Guid, FixtureRecord> by = [];
        foreach (FixtureRecord fixture in fixtures)
            by.TryAdd(fixture.Id, fixture);
        return by;
    }

    internal static ShowState WithProgram(this ShowState state, ProgramState program) =>
        state.TransformPrograms(p => p.Id == program.Id ? program : p);

    internal static ShowState TransformPrograms(
        this ShowState state, Func<ProgramState, ProgramState> transform)
    {
        ImmutableListWithValueSemantics<BankState> banks = state.Banks;
        // Loops read the original banks while building the new ones, so the indices stay fixed.
        for (int b = 0; b < state.Banks.Count; b++)
        {
            BankState bank = state.Banks[b];
            ImmutableListWithValueSemantics<ProgramState> programs = bank.Programs;
            for (int p = 0; p < bank.Programs.Count; p++)
            {
                ProgramState changed = transform(bank.Programs[p]);
                if (!ReferenceEquals(changed, bank.Programs[p]))
                    programs = programs.SetItem(p, changed).WithValueSemantics();
            }

            if (!ReferenceEquals(programs, bank.Programs))
                banks = banks.SetItem(b, bank with { Programs = programs }).WithValueSemantics();
        }

        // With no program changed, the same ShowState instance is returned.
        return ReferenceEquals(banks, state.Banks)
            ? state
            : state with { Banks = banks };
    }

    private static (Dictionary<Guid, int> ById, Dictionary<int, int> ByAddress) Index(
        IReadOnlyList<FaderState> states)
    {
        Dictionary<Guid, int> byId = new(states.Count);
        Dictionary<int, int> byAddress = new(states.Count);
        for (int i = 0; i < states.Count; i++)
        {
            byId.TryAdd(states[i].Id, i);
            byAddress.TryAdd(states[i].DmxAddress, i);
        }

        return (byId, byAddress);
    }

    private readonly record struct Kept(
        PaletteLinkKey Key,
        FixtureRecord? Fixture,
        IReadOnlyDictionary<Guid, byte>? Values,
        bool Unlink);
}
