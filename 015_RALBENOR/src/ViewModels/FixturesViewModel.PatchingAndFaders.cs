using Avalonia;
using Avalonia.Media;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.Patch;
using RALBENOR.Data.Services;
using RALBENOR.Dialogs;

using RALBENOR.Merge;
using RALBENOR.Merge.Security;
using RALBENOR.Commands.Mutations;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Fixture;
using RALBENOR.Output;
using RALBENOR.Output.Network;
using RALBENOR.Output.Transform;
using RALBENOR.Services;
using RALBENOR.Utils;
using RALBENOR.Utils.Extensions;
using RalvoVo.Contracts.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Input;

using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Immutable;
using RALBENOR.Fixtures.DBNew;
using RALBENOR.Fixtures.DBNew.Tables;
using RALBENOR.ViewModels.Show;
using Uri = System.Uri;

namespace RALBENOR.ViewModels;

public partial class FixturesViewModel : RalbenorBaseViewModel, IFixturesViewModel, IFixturePatcher
{
    public async void CreateFinalFixtureAndReinitializeFaders(
        FixtureRecord record,
        int startIndex,
        Color color)
    {
        await AddFinalFixtureAsync(record, startIndex, color);
    }

    public Task PatchAsync(FixtureRecord record)
    {
        // Universe is 1-based and each universe holds 512 channels, so universe 2 with start
        // channel 10 gives 512 + 10 = 522. Universe 0 would give a negative index.
        var startIndex = ((record.Universe - 1) * AppConstraints.UniverseSize) + record.StartChannel;
        var color = Color.FromUInt32(record.Color);
        return AddFinalFixtureAsync(record, startIndex, color);
    }

    public async Task AddFinalFixtureAsync(
        FixtureRecord record,
        int startIndex,
        Color color)
    {
        // The record is placed at the 1-based absolute start address (universe 1 channel 1 is
        // 1, absolute 513 is universe 2 channel 1) with the chosen colour, and patched through
        // the undoable fixture bundle; the presenter cache then holds its presenter.
        var placed = record with
        {
            Universe = (ushort)((startIndex - 1) / AppConstraints.UniverseSize + 1),
            StartChannel = (ushort)((startIndex - 1) % AppConstraints.UniverseSize + 1),
            Color = color.ToUInt32()
        };

        try
        {
            await _commandManager.ExecuteAsync(new BundleUndoCommand(Services.Dispatcher,
                new PatchFixturesBundle(new[] { placed })));
        }
        catch (Exception ex)
        {
            UiLogger.LogException(ex);
            return;
        }

        _fixturePresenterCache?.MaterializePresenters();
        if (_fixturePresenterCache is null || !_fixturePresenterCache.Presenters.TryGetValue(placed.Id, out var presenter))
        {
            return;
        }

        // The presenter is initialised again after the fader UI rebuild, so the second pass
        // subscribes to whichever faders exist after the rebuild. The short delay sits between the
        // first initialisation and the rebuild.
        await InitFixtureAsync(presenter, CancellationToken.None);

        await Task.Delay(100);

        await ReinitializeFadersUiAsync(CancellationToken.None);

        await InitFixtureAsync(presenter, CancellationToken.None);

        ApplyFixtureSelection([presenter.FixtureId]);
        patchChanged.OnNext(Unit.Default);
    }

    #region FixturesAddedCommand

    public ICommand FixturesAddedCommand => fixturesAddedCommand;

    private Task OnFixturesAdded(CancellationToken cancellationToken)
    {
        // The playback snapshot is rebuilt before saving. Nothing is rebuilt when no program is
        // selected or no show is loaded.
        RebuildPlaybackSnapshot();
        SaveBanksAndFixtures();
        return Task.CompletedTask;
    }

    private void RebuildPlaybackSnapshot()
    {
        var faders = MainWindowViewModel.ShowManager?.LoadedShow?.Faders;
        var selectedProgram = MainWindowViewModel.ProgramViewModel?.SelectedBank?.SelectedProgram;
        if (selectedProgram is not null && faders is not null)
        {
            selectedProgram.GroupManager.Load(faders);
        }
    }

    #endregion

    /// <summary>
    /// Initializes a fixture presenter for runtime and playback updates.
    /// </summary>
    public void InitFixture(FixturePresenter fixture)
    {
        // Fire-and-forget path for UI logic that doesn't require awaiting initialization
        Utils.Utils.FireAndForget(InitFixtureAsync(fixture, CancellationToken.None));
    }

    /// <summary>
    /// Initializes all presenters currently present in cache.
    /// Caller is responsible for materializing the show graph beforehand.
    /// </summary>
    public void InitAllUninitializedFixtures()
    {
        if (_fixturePresenterCache is null)
        {
            return;
        }

        // Presenters are materialised first, so the loop sees every cached fixture.
        _fixturePresenterCache.MaterializePresenters();

        foreach (var fixture in _fixturePresenterCache.Presenters.Values)
        {
            // Only presenters not yet initialised are started, and each one runs fire-and-forget.
            if (!fixture.IsUiInitialized)
            {
                InitFixture(fixture);
            }
        }
    }

    public async Task InitFixtureAsync(FixturePresenter fixture, CancellationToken cancellationToken)
    {
        // Cancellation is checked before any subscription, so a cancelled call leaves the fixture
        // untouched.
        cancellationToken.ThrowIfCancellationRequested();
        if (fixture is null)
        {
            return;
        }

        SubscribeFixtureForUndo(fixture);
        // A patched fixture takes its cells of the DMX channel grid (once the grid exists).
        if (fixture.IsPatched && Mappings.Count > 0)
        {
            RestoreFixtureMappings(fixture);
        }

        // The flag is set only after undo subscriptions are in place.
        fixture.IsUiInitialized = true;
    }

    private void SubscribeFixtureChangesForUndo(FixturePresenter? fixture)
    {
        // A fixture already subscribed is left as it is: each later init (a patch inits its
        // presenter twice, a fader rebuild inits them all) added the handlers again, so one
        // header click selected the fixture and the next handler cleared it again.
        if (fixture is null || fixtureSubscriptions.ContainsKey(fixture))
        {
            return;
        }

        fixture.OnSelect += FixtureClickCommand_Execute;
        fixture.OnDelete += OnDeleteFixturesRequested;
        fixture.OnRename += RenameFixture;
        fixture.OnBindToVst += MapMultipleFadersViaVst;
        fixture.DmxAddressChanged += SetDmxAddress;
        fixtureSubscriptions[fixture] = new CompositeDisposable();
    }

    private void UnsubscribeFixtureChangesForUndo(FixturePresenter? fixture)
    {
        if (fixture is null)
        {
            return;
        }

        fixture.OnSelect -= FixtureClickCommand_Execute;
        fixture.OnDelete -= OnDeleteFixturesRequested;
        fixture.OnRename -= RenameFixture;
        fixture.OnBindToVst -= MapMultipleFadersViaVst;
        fixture.DmxAddressChanged -= SetDmxAddress;
        // The per-fixture composite is disposed only when it was still registered.
        if (fixtureSubscriptions.TryRemove(fixture, out var composite))
        {
            composite?.Dispose();
        }
    }

    internal void SubscribeFadersForUndo(FixturePresenter? fixture)
    {
        if (fixture is null)
        {
            return;
        }

        foreach (var f in fixture.Faders)
        {
            SubscribeFaderForUndo(f);
        }
    }

    /// <summary>
    /// Subscribes a fixture and its faders for undo capture.
    /// </summary>
    public void SubscribeFixtureForUndo(FixturePresenter fixture)
    {
        if (fixture is null)
        {
            return;
        }

        SubscribeFixtureChangesForUndo(fixture);
        SubscribeFadersForUndo(fixture);
    }

    public void UnsubscribeFixtureForDelete(FixturePresenter fixture)
    {
        if (fixture is null)
        {
            return;
        }

        foreach (var f in fixture.Faders)
        {
            UnsubscribeFromFader(f);
        }

        // Fader subscriptions are removed before the fixture's own handlers and mappings are
        // removed. A cell another presenter has taken since (the next show's fixture at that
        // address, or this fixture's new presenter) stays with it.
        UnsubscribeFixtureChangesForUndo(fixture);
        foreach (var m in fixture.Mappings.Where(m => ReferenceEquals(m.MappedFixture, fixture)))
        {
            m.Clear();
        }

        // The flag is reset so the presenter can be initialised again later.
        fixture.Mappings.Clear();
        fixture.IsUiInitialized = false;
    }

    private void SetDmxAddress(object? sender, DmxAddress dmxAddress)
    {
        if (sender is not FixturePresenter fixture)
        {
            return;
        }

        // Old mappings are cleared and detached before the new range is claimed, so a moved
        // fixture doesn't keep its previous addresses.
        foreach (var mapping in fixture.Mappings)
        {
            mapping.Clear();
        }

        fixture.Mappings.Clear();

        // DmxAddress is 1-based, while Mappings is indexed from zero. For example, start 5 and end
        // 8 touch Mappings[4] to Mappings[7] and store Address values 5 to 8. DisplayFaders must
        // hold at least End - Start + 1 entries, because j walks them in step with i.
        var start = dmxAddress.Start - 1;
        var end = dmxAddress.End - 1;
        var j = 0;
        for (int i = start; i <= end; i++)
        {
            var m = Mappings[i];
            var fader = fixture.DisplayFaders[j];
            fixture.Mappings.Add(Mappings[i]);
            m.FriendlyName = fader.MappingName;
            m.IsUsing = true;
            // Brush the mapping with the patched fixture colour.
            m.Brush = new ImmutableSolidColorBrush(fixture.Color);
            m.Id = 0;
            m.MappedFixture = fixture;
            m.MappedFixtureId = fixture.FixtureId;
            m.Address = i + 1;
            m.IsSelected = true;
            j++;
        }
    }

    private FixturePresenter CrateGdtfFixtureFromDb(Tuple<Fixture, DmxMode, int> tuple, string manufacturer)
    {
        var fixtureId = tuple.Item1.Id;
        var fixtureGuid = tuple.Item1.GuidId;
        var fixtureName = tuple.Item1.Name;
        // Channels of the selected mode come from its enriched metadata (as the Talvolia library
        // bridge builds them): offsets follow metadata order from 0, names and functions are
        // copied into the channel template.
        var enrichedMetadata = Services.ChannelMetadataEnricher.GetMetadataForDmxMode(tuple.Item2, fixtureId) ?? [];
        var dmxChannels = enrichedMetadata;

        var channels = dmxChannels
            .Select((d, i) => new ChannelRecord(
                Guid.NewGuid(),
                (ushort)i,
                new LedChannelMetadata { Name = d.Name ?? string.Empty, Function = d.ChannelType, DefaultValue = d.DefaultValue },
                d.Name ?? string.Empty,
                d))
            .ToImmutableArray();

        // Check if this fixture type is favourited
        var isFavourite = Favourites.Any(f =>
            f.DatabaseId == fixtureGuid);

        // A database fixture is built at universe 0, channel 0 and gets a fresh Id each time. No
        // address is assigned here.
        var record = new FixtureRecord
        {
            Id = Guid.NewGuid(),
            Name = fixtureName,
            Universe = 0,
            StartChannel = 0,
            ChannelCount = (ushort)dmxChannels.Count,
            Channels = channels,
            Source = FixtureSource.Database,
            DatabaseId = fixtureGuid,
            Manufacturer = manufacturer,
            Mode = tuple.Item2.Name,
            IsFavourite = isFavourite,
        };

        // Only the converter, configuration, programmer state and localization are supplied;
        // the presenter is a browser preview, not a patched fixture.
        return new FixturePresenter(
            record,
            RalbenorDataConverter,
            Services.ConfigurationStore,
            Services.ProgrammerState,
            Localization);
    }

    private void RebuildChannelTypeMap()
    {
        jc.Rebuild(ComputeFixtureEntries(Services.FixtureStore));
    }

    private static ChannelTypeMap.FixtureEntry[] ComputeFixtureEntries(IFixtureStore fixtureStore)
    {
        var fixtures = fixtureStore.GetAllFixtures();
        var entries = new ChannelTypeMap.FixtureEntry[fixtures.Count];

        var i = 0;
        foreach (var f in fixtures)
        {
            // FineOffset is relative to the coarse channel. A coarse channel at offset 3 paired
            // with a fine channel at offset 4 stores 1. Channels with no resolvable pair keep -1
            // and HasCoarse false.
            var chs = new (ushort Offset, ChannelType Type, bool HasCoarse, int FineOffset)[f.Channels.Length];

            // If two channels share an attribute id, the later channel's offset wins.
            var offsetByAttrib = new Dictionary<int, int>();
            foreach (var ch in f.Channels)
            {
                if (ch.EnrichedMetadata?.AttribId is { } a)
                {
                    offsetByAttrib[a] = ch.Offset;
                }
            }

            for (int c = 0; c < f.Channels.Length; c++)
            {
                var ch = f.Channels[c];
                var hasCoarse = false;
                var fineOffset = -1;

                // A coarse channel counts as paired only when its PairedChannelId matches an
                // attribute id that is present on this fixture.
                if (ch.EnrichedMetadata is { Is16BitCoarse: true, PairedChannelId: { } pairId } &&
                    offsetByAttrib.TryGetValue(pairId, out var fineOff))
                {
                    hasCoarse = true;
                    fineOffset = fineOff - ch.Offset;
                }

                chs[c] = (ch.Offset, ch.Metadata.Function, hasCoarse, fineOffset);
            }

            // Store fixtures are 1-based and the map is 0-based. A value of 0 here would wrap to
            // 65535 through the ushort cast.
            entries[i++] = new ChannelTypeMap.FixtureEntry
            {
                Universe = (ushort)(f.Universe - 1),
                StartChannel = (ushort)(f.StartChannel - 1),
                Channels = chs,
                HasVirtualDimmer = f.HasVirtualDimmer,
                FixtureId = f.Id
            };
        }

        return entries;
    }

    private void CreateFaderChangeSubject()
    {
        // The subject is created once and both it and its subscription belong to Disposables.
        // Later calls only push a signal, which is throttled to at most one per 100 ms on the time
        // scheduler.
        if (faderChangeSubject is null)
        {
            faderChangeSubject = new Subject<Unit>();
            faderChangeSubject
                .Throttle(TimeSpan.FromMilliseconds(100), Services.Schedulers.Time)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                })
                .AddToCompositeDisposable(Disposables);
            faderChangeSubject.AddToCompositeDisposable(Disposables);
        }

        faderChangeSubject.OnNext(Unit.Default);
    }

    #region Send Output

    /// <summary>
    /// Creates the output service and sends output jobs to it. It controls how frequent it syncs with output services
    /// </summary>
    private void CreateOutputService()
    {
        // The previous fps subscription and sender are disposed first, so repeated calls never
        // leave two senders running.
        fpsSubscription?.Dispose();
        _networkOutputSender?.Dispose();

        var outputService = MainWindowViewModel.OutputService;
        if (outputService is null)
        {
            return;
        }

        // If preferences are missing, the interval falls back to the one for 1 fps.
        var computedInterval = Utils.Utils.ConvertFpsToMsInFrame(MainWindowViewModel.Preferences?.Fps ?? 1);
        var outputTransform = new OutputTransform(jc, Services.OutputRandom);

        var poison = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<IPoisonStore>(App.Services);
        // The output frame tap is out of the build. The start's frame-rate argument names no
        // parameter of the job (its interval is set below), so the universe-limit provider stays
        // at its default.
        jb = new SendOutputJob(
            outputService,
            () => Services.MergeService,
            Services.ConfigurationStore,
            outputTransform,
            jc,
            poisonStore: poison,
            random: Services.OutputRandom,
            clock: Services.Clock,
            fixtures: () => Services.FixtureStore.Current.Fixtures);

        // The provider is read lazily, so it reports the store's fixture count at the moment it is
        // called.
        Services.MergeInitializationService.SetPatchedUniverseCountProvider(
            () => Services.FixtureStore.GetAllFixtures().Count);

        _networkOutputSender = Services.SenderFactory.Create(jb, computedInterval, this);

        // Subscribe to fps changes and update sender interval dynamically; the main view model
        // takes its preferences after this view model is made, so the chain follows them there.
        fpsSubscription = MainWindowViewModel
            .WhenAnyValue(m => m.Preferences.Fps)
            .Where(x => x >= 1)
            .Throttle(AppConstraints.UserInteractionThrottle, Services.Schedulers.Time)
            .Select(Utils.Utils.ConvertFpsToMsInFrame)
            .Subscribe(newInterval =>
            {
                // The job and the sender both keep an interval, so both are updated together.
                if (jb is not null)
                {
                    jb.IntervalMilliseconds = newInterval;
                }

                _networkOutputSender?.UpdateSendingInterval(newInterval);
            });
    }

    private void ToggleDmxMapping(IFaderViewModel? faderViewModel, FixturePresenter fixturePresenter)
    {
        if (faderViewModel is null || fixturePresenter is null)
        {
            return;
        }

        // The fader's address is human-readable, so it is converted to a zero-based offset. An
        // offset outside Mappings adds no mapping, but the fader is still subscribed for undo.
        var i = MidiUtils.ConvertHumanReadableIndexToOffset(faderViewModel.DmxAddress);
        var mappings = Mappings;
        if (i >= 0 && i < mappings.Count)
        {
            var m = mappings[i];
            ApplyMappingToFixture(m, fixturePresenter, faderViewModel);
            // Presenter mappings are expected to exist at this point. A null collection fails
            // loudly instead of silently skipping the mapping.
            var fixtureMappings = fixturePresenter.Mappings ?? throw new NullReferenceException("fixtureMappings should not be null here");
            fixtureMappings.Add(m);
        }

        SubscribeFaderForUndo(faderViewModel);
    }

    #endregion

    #region Subscribe Faders

    public TimeSpan FaderUserValueThrottle
    {
        get => faderUserValueThrottle;
        set => faderUserValueThrottle = value;
    }

    private void SubscribeFaderForUndo(IFaderViewModel? faderViewModel)
    {
        if (faderViewModel is null)
        {
            return;
        }

        // Set up notifications to various changes
        faderViewModel.OnClick += HandleFaderClick;
        faderViewModel.OnDoubleClick += OnPointerPressedDataTemplate;
        faderViewModel.ValueMoveEvent += OnFaderValueMove;

        var disposables = new CompositeDisposable();
        faderViewModel.WhenAnyValue(
                o => o.UserValue,
                o => o.IsLocked,
                o => o.ActiveSource)
            .Skip(1)
            .Select(_ => faderViewModel)
            .Subscribe(OnPropertyChanged)
            .AddToCompositeDisposable(disposables);

        faderViewModel.WhenAnyValue(
                o => o.SoundAttack,
                o => o.SoundLevel,
                o => o.SoundRelease,
                o => o.MidiEventType,
                o => o.MidiLearn)
            .Skip(1)
            .Select(_ => faderViewModel)
            .Subscribe(OnPropertyChanged)
            .AddToCompositeDisposable(disposables);

        // Selection is not skipped, so the current state is reported once at subscribe time.
        faderViewModel.WhenAnyValue(o => o.IsSelected)
            .Subscribe(OnFaderSelectionChanged)
            .AddToCompositeDisposable(disposables);

        void DragEndedHandler()
        {
            // Fader value edits are recorded by the mutation dispatcher as they are made; the
            // other version's choice-item undo recording and height reset (FixtureChoiceViewModel)
            // exist in no file. A finished drag only signals the change.
            patchChanged.OnNext(Unit.Default);
        }

        faderViewModel.DragEnded += DragEndedHandler;
        // The handler is removed when the composite is disposed, which keeps the fader from
        // holding this view model.
        disposables.Add(Disposable.Create(() => faderViewModel.DragEnded -= DragEndedHandler));

        // Keep the subscriptions per fader
        if (faderSubscriptions.TryGetValue(faderViewModel, out var existingSubscriptions))
        {
            existingSubscriptions.Add(disposables);
        }
        else
        {
            faderSubscriptions.Add(faderViewModel, new CompositeDisposable((IEnumerable<IDisposable>)disposables));
        }
    }

    #endregion

    #region Edit Faders

    public ICommand SetFaderValueCommand => setFaderValueCommand;

    private void SetFaderValue(IFaderViewModel? vm)
    {
        if (vm is null)
        {
            return;
        }

        OnPointerPressedDataTemplate(vm);
    }

    public ICommand SelectTheSameFadersCommand => selectTheSameFadersCommand;

    private void SelectTheSameFaders(IFaderViewModel? vm)
    {
        if (vm is null)
        {
            return;
        }

        // Selects the faders of the same kind: the clicked one first, then those of the other
        // selected fixtures of the same definition.
        OnFaderAction(vm);
    }

    public ICommand BindToVstFaderCommand => bindToVstFaderCommand;

    private void BindToVstFader(IFaderViewModel? vm)
    {
        if (vm is null)
        {
            return;
        }

        MapFaderViaVst(vm);
    }

    private void OnFaderSelectionChanged(bool isSelected)
    {
        patchChanged.OnNext(Unit.Default);
    }

    // Import goes through the custom fixtures panel's import (the file utilities of the other
    // version's ImportCustomFixturesAsync exist in no file).
    public ICommand ImportCustomFixturesCommand => CustomFixturesPanel.ImportCommand;

    public ICommand OpenCustomFixtureEditorCommand => OpenCustomFixturesEditorCommand;

    public async Task EditCustomFixtureV2Async(
        CustomFixtureV2 fixture,
        CancellationToken cancellationToken)
    {
        // The editor opens on the fixture's family; the result is saved by the shared dialog
        // result handling.
        await OpenCustomFixtureDialogAsync(fixture, cancellationToken);
    }

    /// <summary>
    /// Finds all custom fixtures whose name matches the given custom fixture.
    /// </summary>
    private List<CustomFixtureV2> FindFixturesByName(CustomFixtureV2 fixture)
    {
        return FindFixturesByName(fixture.Name);
    }

    private List<CustomFixtureV2> FindFixturesByName(string fixtureName)
    {
        return CustomFixtureProvider.GetAllFixturesV2()
            .Where(f => f.Name == fixtureName)
            .ToList();
    }

    private static void TrackCustomFixtureSaved(CustomFixtureV2 fixture, bool isEdit)
    {
        var channelTypes = new string[fixture.Channels.Length];
        var mappingCount = 0;
        // The mapping count adds up the mappings across all channels. For example, channels with 2
        // and 3 mappings give 5.
        for (var i = 0; i < fixture.Channels.Length; i++)
        {
            channelTypes[i] = fixture.Channels[i].ChannelType.ToString();
            mappingCount += fixture.Channels[i].Mappings.Length;
        }

        TrackFaderGroupEvent(AnalyticsEvents.CustomFixtureSaved,
            "patch",
            new Dictionary<string, object>
            {
                ["name"] = fixture.Name,
                ["channel_count"] = fixture.Channels.Length,
                ["channel_types"] = channelTypes,
                ["mapping_count"] = mappingCount,
                ["is_edit"] = isEdit
            });
    }

    #endregion
}
