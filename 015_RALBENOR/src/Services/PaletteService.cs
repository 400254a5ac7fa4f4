/*
 * Builds, stores, applies and maintains palettes for the current fixture selection. Each operation
 * turns the selection into fixture records and works out which attribute families each fixture
 * carries. It then sends show mutations through the undoable dispatch; only reordering goes
 * straight to the dispatcher. A session-only record feeds TileState: the palettes applied, the
 * last one applied and the selection it landed on. Tiles listen on Changed, a merge of local
 * notices, provenance changes, palette-list changes and selection changes.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Palettes;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Utils;
using RALBENOR.ViewModels;

namespace RALBENOR.Services;

/// <summary>
/// Drafts, stores, applies and manages palettes over the show store, the fixture store and the
/// current fixture selection. Values are read off the live look: the programmer's held value
/// first, then the active program's stored value. Every structural change goes through the
/// undoable dispatch as a <see cref="PaletteEditBundle"/>.
/// </summary>
public sealed class PaletteService : IPaletteService, IDisposable
{
    private readonly IConfigurationStore _config;
    private readonly IFixtureStore _fixtures;
    private readonly IFixturePresenterCache _presenters;
    private readonly IProgrammerState _programmer;
    private readonly IModeService _mode;
    private readonly ITouchedAttributes _touched;
    private readonly IPaletteProvenance _provenance;
    private readonly IMutationDispatcher _dispatcher;
    private readonly IUndoableDispatch _undoable;
    private readonly ILocalizationViewModel _localization;

    /// <summary>
    /// This service's own notices. It is one source of Changed and is disposed in Dispose.
    /// </summary>
    private readonly Subject<Unit> _changed = new();
    private readonly IObservable<Unit> _changedAll;
    private readonly IDisposable _clearedSubscription;
    /// <summary>
    /// Guards the three session fields below. TileState copies them out under the lock and works on
    /// the copies.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>The palettes this service applied in this session.</summary>
    private readonly HashSet<Guid> _applied = new();
    /// <summary>
    /// The palette of the latest apply that linked at least one key. It is cleared when that
    /// palette is deleted.
    /// </summary>
    private Guid? _lastApplied;
    /// <summary>The selection the last apply landed on.</summary>
    private IReadOnlySet<Guid> _lastAppliedSelection = new HashSet<Guid>();

    public PaletteService(
        IConfigurationStore config,
        IFixtureStore fixtures,
        IFixturePresenterCache presenters,
        IProgrammerState programmer,
        IModeService mode,
        ITouchedAttributes touched,
        IPaletteProvenance provenance,
        IMutationDispatcher dispatcher,
        IUndoableDispatch undoable,
        ILocalizationViewModel localization)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _fixtures = fixtures ?? throw new ArgumentNullException(nameof(fixtures));
        _presenters = presenters ?? throw new ArgumentNullException(nameof(presenters));
        _programmer = programmer ?? throw new ArgumentNullException(nameof(programmer));
        _mode = mode ?? throw new ArgumentNullException(nameof(mode));
        _touched = touched ?? throw new ArgumentNullException(nameof(touched));
        _provenance = provenance ?? throw new ArgumentNullException(nameof(provenance));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _undoable = undoable ?? throw new ArgumentNullException(nameof(undoable));
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));

        // A clear drops the markings, so the tile states move.
        _clearedSubscription = _mode.Cleared.Subscribe(_ => _changed.OnNext(Unit.Default));

        // Palette list changes, provenance changes and selection changes all move tiles.
        _changedAll = Observable.Merge(
            _changed,
            _provenance.Changed,
            _config.StateChanged
                .Select(state => state.Palettes)
                .DistinctUntilChanged()
                .Select(_ => Unit.Default),
            Observable.FromEvent<FixtureSelectionChangedEventArgs>(
                handler => _presenters.SelectionChanged += handler,
                handler => _presenters.SelectionChanged -= handler)
                .Select(_ => Unit.Default));
    }

    /// <summary>
    /// The merged stream attaches to the presenters' SelectionChanged only while someone is
    /// subscribed, and each subscriber gets its own attachment. DistinctUntilChanged compares the
    /// palettes value by its own equality, so state changes that leave it equal do not fire.
    /// </summary>
    public IObservable<Unit> Changed => _changedAll;

    /// <summary>
    /// True when at least one selected fixture exposes some palette family. A selection made only
    /// of family-less fixtures counts as no selection.
    /// </summary>
    public bool HasSelection => Selection().Any(fixture => FamiliesOf(fixture).Count > 0);

    public PaletteDraft Draft()
    {
        IReadOnlyList<FixtureRecord> selection = Selection();
        // Families the selection carries, in category order; the ones the operator touched on
        // the selected fixtures come ticked.
        var families = selection.SelectMany(FamiliesOf).Distinct().OrderBy(family => family).ToList();
        // A touched family that no selected fixture carries adds nothing, because rows come only
        // from the family list. For example, a selection carrying Colour and Position, with Colour
        // touched, gives a Colour row ticked and a Position row unticked.
        var touched = selection.SelectMany(fixture => _touched.FamiliesOn(fixture.Id)).ToHashSet();
        var rows = families.Select(family => new PaletteDraftFamily(family, touched.Contains(family))).ToList();
        // The 3-D visualiser is out of the build, so no spot can be picked to save.
        return new PaletteDraft(rows);
    }

    /// <summary>
    /// Returns null without dispatching when there is no selection, no families were asked for, or
    /// nothing could be captured. Otherwise it returns the new id at once, because Dispatch does
    /// not wait for the add.
    /// </summary>
    public Guid? Save(string name, IReadOnlyCollection<AttributeCategory> families, PalettePositionAs positionAs = PalettePositionAs.EachFixture)
    {
        IReadOnlyList<FixtureRecord> selection = Selection();
        if (selection.Count == 0 || families.Count == 0)
        {
            return null;
        }

        // Spot positions need a point on the stage; without the visualiser every fixture keeps
        // its own position.
        ImmutableDictionary<AttributeCategory, PaletteFamilyValues> captured =
            PaletteCapture.Capture(selection, families, DmxOf(selection));
        if (captured.Count == 0)
        {
            return null;
        }

        var palette = new PaletteState
        {
            Id = Guid.NewGuid(),
            Name = name,
            Families = captured,
        };
        Dispatch(new AddPalette(palette).Description, new AddPalette(palette));
        return palette.Id;
    }

    /// <summary>
    /// For each selected fixture and each palette family in enum order, the outcome is one of
    /// three. A family the fixture lacks is skipped as NoSuchAttribute. A family the resolver gives
    /// nothing for is skipped as NotInPalette. Every other family becomes a link key. The report
    /// counts distinct fixtures with at least one key, so a fixture that lands two families counts
    /// once.
    /// </summary>
    public async Task<PaletteApplyReport> ApplyAsync(Guid paletteId)
    {
        ShowState state = _config.Current;
        PaletteState? palette = state.Palette(paletteId);
        IReadOnlyList<FixtureRecord> selection = Selection();
        // An unknown id returns an empty report; nothing is dispatched and the session record is
        // untouched.
        if (palette is null)
        {
            return new PaletteApplyReport(string.Empty, 0, [], []);
        }

        IReadOnlyCollection<FixtureRecord> all = _fixtures.GetAllFixtures();
        IReadOnlyDictionary<Guid, FixtureRecord> byId = PaletteLinks.Fold(all);
        var keys = new List<PaletteLinkKey>();
        var skipped = new List<PaletteSkip>();
        var gels = new List<PaletteClosestGel>();
        var landed = new HashSet<Guid>();
        foreach (FixtureRecord fixture in selection)
        {
            IReadOnlySet<AttributeCategory> carried = FamiliesOf(fixture);
            foreach (AttributeCategory family in palette.Families.Keys.OrderBy(f => f))
            {
                if (!carried.Contains(family))
                {
                    skipped.Add(new PaletteSkip(fixture.Id, family, PaletteSkipReason.NoSuchAttribute));
                    continue;
                }
                if (PaletteResolver.Resolve(palette, family, fixture, byId, out ApplyQuality quality) is null)
                {
                    skipped.Add(new PaletteSkip(fixture.Id, family, PaletteSkipReason.NotInPalette));
                    continue;
                }
                // A closest-gel note goes into the report but does not stop the key from linking.
                if (quality.ClosestGel is { } gel)
                {
                    gels.Add(new PaletteClosestGel(fixture.Id, gel));
                }
                keys.Add(new PaletteLinkKey(fixture.Id, family));
                landed.Add(fixture.Id);
            }
        }

        // When nothing landed, no link is dispatched. The applied set, the last-applied palette
        // and the tile notice all stay as they were.
        if (keys.Count > 0)
        {
            var link = new LinkPalette(paletteId, keys, all);
            // The scope marks the keys as the palette's own work while the link is dispatched.
            using (_provenance.Applying(paletteId, keys))
            {
                // Unlike the other edits, this dispatch is awaited inside the provenance scope, so
                // the scope stays open until the link has gone through. ConfigureAwait(true)
                // resumes on the captured context before the lock and the notice below.
                await _undoable.DispatchAsync(new PaletteEditBundle(link.Description, [link], all)).ConfigureAwait(true);
            }

            lock (_gate)
            {
                _applied.Add(paletteId);
                _lastApplied = paletteId;
                // The whole selection is recorded, including fixtures where every family was
                // skipped. TileState compares the live selection against this set.
                _lastAppliedSelection = selection.Select(fixture => fixture.Id).ToHashSet();
            }
            _changed.OnNext(Unit.Default);
        }

        return new PaletteApplyReport(palette.Name, landed.Count, skipped, gels);
    }

    /// <summary>
    /// Selects every fixture that still holds at least one key from the palette and returns how
    /// many fixtures that is. When there are none, the selection is left alone.
    /// </summary>
    public int SelectFollowers(Guid paletteId)
    {
        // Provenance forgets a key as soon as its level changes, so what it still holds is what
        // still carries the palette.
        var followers = _provenance.KeysFrom(paletteId).Select(key => key.FixtureId).Distinct().ToList();
        if (followers.Count > 0)
        {
            _presenters.Select(followers);
        }
        return followers.Count;
    }

    /// <summary>
    /// Recaptures every family already in the palette from the selected fixtures that carry it,
    /// passing the current values to PaletteCapture.Updated. Families are never added or dropped.
    /// The returned task is already complete and the edit is not awaited. The count is the number
    /// of fixtures that carry at least one of the palette's families.
    /// </summary>
    public Task<PaletteApplyReport> UpdateAsync(Guid paletteId)
    {
        PaletteState? palette = _config.Current.Palette(paletteId);
        IReadOnlyList<FixtureRecord> selection = Selection();
        if (palette is null)
        {
            return Task.FromResult(new PaletteApplyReport(string.Empty, 0, [], []));
        }

        // DmxOf takes the show state and channel tables now. Only programmer values are read fresh
        // on each lookup.
        Func<Guid, byte> dmxOf = DmxOf(selection);
        var skipped = new List<PaletteSkip>();
        var taken = new HashSet<Guid>();
        ImmutableDictionary<AttributeCategory, PaletteFamilyValues>.Builder families = palette.Families.ToBuilder();
        foreach (var (family, current) in palette.Families)
        {
            var carrying = new List<FixtureRecord>();
            foreach (FixtureRecord fixture in selection)
            {
                if (FamiliesOf(fixture).Contains(family))
                {
                    carrying.Add(fixture);
                    taken.Add(fixture.Id);
                }
                else
                {
                    // One skip per fixture for each family it lacks, so a fixture lacking two
                    // families appears twice.
                    skipped.Add(new PaletteSkip(fixture.Id, family, PaletteSkipReason.NoSuchAttribute));
                }
            }
            families[family] = PaletteCapture.Updated(family, current, carrying, dmxOf);
        }

        IReadOnlyCollection<FixtureRecord> all = _fixtures.GetAllFixtures();
        var set = new SetPaletteFamilies(paletteId, families.ToImmutable(), all);
        Dispatch(set.Description, set);
        return Task.FromResult(new PaletteApplyReport(palette.Name, taken.Count, skipped, []));
    }

    /// <summary>
    /// Removes only the active program's links to the palette; other programs keep theirs.
    /// Provenance forgets the same keys once the dispatch has been started.
    /// </summary>
    public void Unlink(Guid paletteId)
    {
        ProgramState? program = _config.Current.ActiveProgram;
        if (program is null)
        {
            return;
        }

        var keys = program.PaletteLinks.Where(link => link.Value == paletteId).Select(link => link.Key).ToList();
        if (keys.Count == 0)
        {
            return;
        }

        var unlink = new UnlinkPalette(paletteId, keys, _fixtures.GetAllFixtures());
        Dispatch(unlink.Description, unlink);
        _provenance.Forget(keys);
    }

    public void Rename(Guid paletteId, string name)
    {
        var rename = new RenamePalette(paletteId, name);
        Dispatch(rename.Description, rename);
    }

    public void Move(Guid paletteId, int toIndex)
    {
        // The palette order is setup data: written straight through the dispatcher, which logs
        // it as a setup change.
        _dispatcher.Dispatch(new MovePalette(paletteId, toIndex));
    }

    public void Delete(Guid paletteId) => Delete(new[] { paletteId });

    public void Delete(IReadOnlyCollection<Guid> paletteIds)
    {
        if (paletteIds.Count == 0)
        {
            return;
        }

        IReadOnlyCollection<FixtureRecord> all = _fixtures.GetAllFixtures();
        // One bundle, so both kinds of palette go in one step and undo as one.
        IShowMutation[] deletes = paletteIds.Distinct().Select(id => (IShowMutation)new DeletePalette(id, all)).ToArray();
        // For three ids the description reads "Delete 3 palettes". A single id uses its mutation's
        // own description. Duplicate ids were collapsed above.
        Dispatch(deletes.Length == 1 ? deletes[0].Description : $"Delete {deletes.Length} palettes", deletes);
        // Keys from every deleted palette are forgotten, so no fixture still counts as carrying
        // them.
        _provenance.Forget(paletteIds.SelectMany(_provenance.KeysFrom).ToList());
        lock (_gate)
        {
            _applied.ExceptWith(paletteIds);
            if (_lastApplied is { } last && paletteIds.Contains(last))
            {
                _lastApplied = null;
            }
        }
    }

    public int ProgramsUsing(Guid paletteId) => ProgramsUsing(new[] { paletteId });

    /// <summary>
    /// Counts programs in every bank, not only the active one, that link any of the ids. A program
    /// that links two of them counts once.
    /// </summary>
    public int ProgramsUsing(IReadOnlyCollection<Guid> paletteIds)
    {
        var ids = paletteIds.ToHashSet();
        return _config.Current.Banks
            .SelectMany(bank => bank.Programs)
            .Count(program => program.PaletteLinks.Values.Any(ids.Contains));
    }

    /// <summary>
    /// A palette not applied this session is Normal. The last applied palette is Greyed when
    /// provenance holds none of its keys. Otherwise it is Lit when the live selection equals the
    /// one it landed on, and Partial when it does not. For example, applied to A and B and then B
    /// deselected gives Partial. Any other applied palette is Greyed only when the active program
    /// links it but provenance holds none of its keys.
    /// </summary>
    public PaletteTileState TileState(Guid paletteId)
    {
        Guid? last;
        IReadOnlySet<Guid> lastSelection;
        bool applied;
        lock (_gate)
        {
            last = _lastApplied;
            lastSelection = _lastAppliedSelection;
            applied = _applied.Contains(paletteId);
        }

        if (!applied)
        {
            return PaletteTileState.Normal;
        }

        bool carried = _provenance.KeysFrom(paletteId).Count > 0;
        if (last == paletteId)
        {
            if (!carried)
            {
                return PaletteTileState.Greyed;
            }
            var selection = Selection().Select(fixture => fixture.Id).ToHashSet();
            return selection.SetEquals(lastSelection) ? PaletteTileState.Lit : PaletteTileState.Partial;
        }

        // An earlier palette: greyed while the program still marks levels with it that nothing
        // on the stage carries any more.
        bool marked = _config.Current.ActiveProgram?.PaletteLinks.Values.Contains(paletteId) ?? false;
        return marked && !carried ? PaletteTileState.Greyed : PaletteTileState.Normal;
    }

    /// <summary>
    /// Returns the first letter of the family's localized name, upper-cased for the current
    /// culture. Families outside the five listed use the enum name as the lookup key. An empty name
    /// gives an empty chip.
    /// </summary>
    public string ChipFor(AttributeCategory family)
    {
        string name = _localization.FindLocalizedStringOrReturnTheKey(family switch
        {
            AttributeCategory.Intensity => "MainAttributesIntensity",
            AttributeCategory.Position => "MainAttributesPosition",
            AttributeCategory.Colour => "MainAttributesColour",
            AttributeCategory.Gobo => "MainAttributesGobo",
            AttributeCategory.Beam => "MainAttributesBeam",
            _ => family.ToString(),
        });
        return name.Length == 0 ? string.Empty : name.Substring(0, 1).ToUpper(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Only the eager Cleared subscription and the subject are owned here. Disposing the subject
    /// ends the local source of Changed.
    /// </summary>
    public void Dispose()
    {
        _clearedSubscription.Dispose();
        _changed.Dispose();
    }

    /// <summary>The selected fixtures' records, in selection order; removed ones are skipped.</summary>
    private IReadOnlyList<FixtureRecord> Selection() =>
        _presenters.SelectedFixtures
            .Select(presenter => _fixtures.GetFixture(presenter.FixtureId))
            .Where(fixture => fixture is not null)
            .ToList();

    /// <summary>
    /// Maps each channel's function to a palette family and drops Unknown. A virtual dimmer adds
    /// Intensity even without a dimmer channel. An empty set means the fixture takes no part in
    /// palette work.
    /// </summary>
    private static IReadOnlySet<AttributeCategory> FamiliesOf(FixtureRecord fixture)
    {
        var families = fixture.Channels
            .Select(channel => ChannelKinds.PaletteFamily(channel.Metadata.Function))
            .Where(family => family != AttributeCategory.Unknown)
            .ToHashSet();
        if (fixture.HasVirtualDimmer)
        {
            families.Add(AttributeCategory.Intensity);
        }
        return families;
    }

    /// <summary>
    /// The live byte of a channel of the given fixtures: the programmer's held value, else the
    /// active program's stored value. A fixture's virtual dimmer reads its current level.
    /// </summary>
    private Func<Guid, byte> DmxOf(IReadOnlyList<FixtureRecord> fixtures)
    {
        ShowState state = _config.Current;
        ProgramState? program = state.ActiveProgram;
        // Without an active program, only programmer-held values come out non-zero.
        ProgramChannelValues? values = program is null
            ? null
            : new ProgramChannelValues(program, state.Palettes, PaletteLinks.Fold(_fixtures.GetAllFixtures()));
        var channels = new Dictionary<Guid, (FixtureRecord Fixture, ChannelRecord Channel)>();
        var dimmers = new Dictionary<Guid, FixtureRecord>();
        foreach (FixtureRecord fixture in fixtures)
        {
            foreach (ChannelRecord channel in fixture.Channels)
            {
                // TryAdd keeps the first fixture listed for a channel id, so a fixture repeated in
                // the list does not throw.
                channels.TryAdd(channel.Id, (fixture, channel));
            }
            if (fixture.HasVirtualDimmer)
            {
                dimmers.TryAdd(VirtualDimmer.FaderId(fixture.Id), fixture);
            }
        }

        return channelId =>
        {
            // A held programmer value wins over a stored one and applies even with no active
            // program.
            if (_programmer.TryGetEntry(new ChannelTarget(channelId), out ProgrammerFaderSnapshot held))
            {
                return held.Value;
            }
            if (values is null)
            {
                return 0;
            }
            if (dimmers.TryGetValue(channelId, out FixtureRecord? owner))
            {
                return values.VirtualDimmerLevel(owner);
            }
            if (channels.TryGetValue(channelId, out var found))
            {
                // Stored values are rounded and clamped into a byte. For example, 127.5 rounds to
                // even 128, 300.2 clamps to 255, and -3 clamps to 0.
                return (byte)Math.Clamp(Math.Round(values.For(found.Fixture, found.Channel).Value), 0, 255);
            }
            return 0;
        };
    }

    /// <summary>Sends the members as one undoable palette edit.</summary>
    private void Dispatch(string description, params IShowMutation[] members) =>
        _undoable.DispatchAsync(new PaletteEditBundle(description, members, _fixtures.GetAllFixtures())).FireAndForget();
}
