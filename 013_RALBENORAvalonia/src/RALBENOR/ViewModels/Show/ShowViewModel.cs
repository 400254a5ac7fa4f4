using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using CommunityToolkit.Diagnostics;
using DynamicData;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Avalonia.Utils.LedMapping;
using RALBENOR.Data;
using RALBENOR.Data.Adapters;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Logger;
using FixtureGroupRecord = RALBENOR.Data.Fixtures.FixtureGroupRecord;
using FixtureRecord = RALBENOR.Data.Fixtures.FixtureRecord;
using FixtureSource = RALBENOR.Data.Fixtures.FixtureSource;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Models.Store;
using RALBENOR.Data.Services;
using RALBENOR.Services;
using RALBENOR.Utils;
using ImmutableListWithValueSemantics =
    RALBENOR.Data.ImmutableListWithValueSemantics<RALBENOR.Data.Models.State.FixtureFaderState>;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// Represents a collection of fixtures and their associated settings, managed within a show.
/// </summary>
/// <remarks>The ShowViewModel provides properties for the show's name, output configuration, and the list of
/// fixtures included in the show.</remarks>
public sealed partial class ShowViewModel : ReactiveObject, IShowViewModel, IMemento<Data.Fixtures.Show>
{
    private readonly ILedMappingAssistant _ledMappingAssistant;
    private readonly IDataFabric _dataFabric;
    private readonly IFixtureStore? _fixtureStore;
    private readonly IFixturePresenterCache? _presenterCache;
    private readonly IUiTickService? _uiTicker;

    [Reactive]
    private bool _selected;

    [Reactive]
    private bool _isStartupShow;

    private int _identityLossReported;

    /// <summary>
    /// Throttle delay for fader initialization.
    /// </summary>
    public TimeSpan FaderInitializeThrottle { get; set; } = TimeSpan.FromMilliseconds(25);

    /// <summary>
    /// Tracks which cache version the VM last broadcast a <c>PropertyChanged</c> for. On each
    /// tick the ticker invokes <see cref="SyncFadersFromCache"/>; if the cache version hasn't
    /// advanced since the last tick, the broadcast is skipped. Reset to <c>-1</c> on
    /// <see cref="AttachAsOpenShow"/> so the first tick after attach always fires.
    /// </summary>
    private long _lastSeenCacheVersion = -1L;

    private IRalbenorLogger Logger { get; }
    private IAppSettings AppSettings { get; }
    private IRalbenorDataConverter RalbenorDataConverter { get; }
    private ILocalizationViewModel Localization { get; }
    private IAssistant Assistant { get; }
    private IFaderUserValueHandlerFabric LedMappingPointsHandlerFabric { get; }

    private ITimingProvider TimingProvider { get; }

    [Reactive]
    private string _name = string.Empty;

    [Reactive]
    private ObservableCollection<IFixturesLogicalGroupViewModel> _groups = [];

    /// <summary>
    /// This is replaced as a whole by SetMemento and AppendOutputSettings rather than edited in
    /// place.
    /// </summary>
    public IEnumerable<Data.OutputConfig> OutputSettings { get; private set; } = Array.Empty<Data.OutputConfig>();
    public IEnumerable<VideoSceneDescriptionStore> VideoScenes { get; set; } = Array.Empty<VideoSceneDescriptionStore>();

    /// <summary>
    /// Creates a show view model with the given show name.
    /// </summary>
    public ShowViewModel(
        string showName,
        IRalbenorLogger logger,
        IAppSettings appSettings,
        IRalbenorDataConverter ralbenorDataConverter,
        ILocalizationViewModel localization,
        IAssistant assistant,
        ILedMappingAssistant ledMappingAssistant,
        IFaderUserValueHandlerFabric faderUserValueHandlerFabric,
        ITimingProvider timingProvider,
        IDataFabric dataFabric,
        IFixtureStore? fixtureStore = null,
        IFixturePresenterCache? presenterCache = null,
        IUiTickService? uiTicker = null) :
        this(
            logger,
            appSettings,
            ralbenorDataConverter,
            localization,
            assistant,
            ledMappingAssistant,
            faderUserValueHandlerFabric,
            timingProvider,
            dataFabric,
            fixtureStore,
            presenterCache,
            uiTicker) =>
        Name = showName;

    public ShowViewModel(
        IRalbenorLogger logger,
        IAppSettings appSettings,
        IRalbenorDataConverter ralbenorDataConverter,
        ILocalizationViewModel localization,
        IAssistant assistant,
        ILedMappingAssistant ledMappingAssistant,
        IFaderUserValueHandlerFabric faderUserValueHandlerFabric,
        ITimingProvider timingProvider,
        IDataFabric dataFabric,
        IFixtureStore? fixtureStore = null,
        IFixturePresenterCache? presenterCache = null,
        IUiTickService? uiTicker = null)
    {
        Guard.IsNotNull(logger);
        Guard.IsNotNull(appSettings);
        Guard.IsNotNull(ralbenorDataConverter);
        Guard.IsNotNull(localization);
        Guard.IsNotNull(assistant);
        Guard.IsNotNull(ledMappingAssistant);
        Guard.IsNotNull(faderUserValueHandlerFabric);
        Guard.IsNotNull(timingProvider);
        Guard.IsNotNull(dataFabric);

        Logger = logger;
        AppSettings = appSettings;
        RalbenorDataConverter = ralbenorDataConverter;
        Localization = localization;
        Assistant = assistant;
        _ledMappingAssistant = ledMappingAssistant;
        LedMappingPointsHandlerFabric = faderUserValueHandlerFabric;
        TimingProvider = timingProvider;
        _dataFabric = dataFabric;
        _fixtureStore = fixtureStore;
        _presenterCache = presenterCache;
        _uiTicker = uiTicker;
    }

    /// <summary>
    /// Subscribes this VM to the fader-sync tick. The tick fires <c>PropertyChanged("Faders")</c>
    /// when the cache version has advanced since the last tick. <paramref name="sessionLifetime"/>
    /// owns the subscription.
    /// </summary>
    public void AttachAsOpenShow(CompositeDisposable sessionLifetime)
    {
        ArgumentNullException.ThrowIfNull(sessionLifetime);

        // Without both a ticker and a cache there is nothing to sync, and no subscription is added
        // to the session lifetime.
        if (_uiTicker is null || _presenterCache is null)
        {
            return;
        }

        _lastSeenCacheVersion = -1;
        // The subscription is owned by sessionLifetime; calling attach again adds a second
        // subscription, so each attach should come with its own lifetime.
        sessionLifetime.Add(_uiTicker.OnFrame(SyncFadersFromCache));
    }

    /// <summary>
    /// Per-tick handler. Reads the current cache version; if it advanced since the last tick,
    /// broadcasts <c>PropertyChanged("Faders")</c>. If the cache is already caught up, nothing
    /// is raised.
    /// </summary>
    private void SyncFadersFromCache()
    {
        if (_presenterCache is null)
        {
            return;
        }

        var current = _presenterCache.Version;
        // Starting from -1 makes the first tick after attach differ from any cache version,
        // including the empty snapshot's 0, so the view always refreshes once.
        if (current == _lastSeenCacheVersion)
        {
            return;
        }

        _lastSeenCacheVersion = current;
        // Faders is computed from the cache on every read, so raising the change notification is
        // enough for bindings to pick up the latest list.
        this.RaisePropertyChanged(nameof(Faders));
    }

    public ShowViewModel(
        Data.Fixtures.Show storable,
        IRalbenorLogger logger,
        IAppSettings appSettings,
        IRalbenorDataConverter ralbenorDataConverter,
        ILocalizationViewModel localization,
        IAssistant assistant,
        ILedMappingAssistant ledMappingAssistant,
        IFaderUserValueHandlerFabric faderUserValueHandlerFabric,
        ITimingProvider timingProvider,
        IDataFabric dataFabric,
        IFixtureStore? fixtureStore = null,
        IFixturePresenterCache? presenterCache = null,
        IUiTickService? uiTicker = null) :
        this(
            logger,
            appSettings,
            ralbenorDataConverter,
            localization,
            assistant,
            ledMappingAssistant,
            faderUserValueHandlerFabric,
            timingProvider,
            dataFabric,
            fixtureStore,
            presenterCache,
            uiTicker) =>
        SetMemento(storable);

    /// <summary>
    /// The fader collection, sourced from the per-show <see cref="IFixturePresenterCache"/>.
    /// Empty when no cache is available.
    /// </summary>
    public IReadOnlyList<IFaderViewModel> Faders =>
        _presenterCache?.AllFaders ?? Array.Empty<IFaderViewModel>();

    public void SetMemento(Data.Fixtures.Show storable)
    {
        Guard.IsNotNull(storable);

        Name = storable.Name;
        // The inputs are copied into new arrays, so later changes to the snapshot's sequences do
        // not reach this view model.
        OutputSettings = [.. storable.OutputSettings];
        VideoScenes = [.. storable.VideoScenes];
        // Groups are cleared rather than restored from the snapshot, and fixtures are not read
        // from it here. CreateMemento takes both from the fixture store, not from this collection.
        Groups = [];

        Logger.LogInfo("SetMemento for ShowViewModel: " + Name);
    }

    /// <summary>
    /// Create memento with settings.
    /// </summary>
    public Data.Fixtures.Show CreateMemento()
    {
        var identityLosses = new List<(string manufacturer, FixtureSource source, int channelCount, bool active)>();
        // With no fixture store, the saved show has no fixtures and no groups, but it keeps the
        // name, output settings and video scenes.
        var fixtures = (_fixtureStore?.GetAllFixtures()
            .Select(r => MapFixtureGroupRecord(r, identityLosses))
            .ToImmutableList()) ?? ImmutableList<FixtureGroupState>.Empty;

        // This runs after the Select has been fully enumerated by ToImmutableList, so
        // identityLosses is complete before it is read.
        EmitIdentityLossDiagnostic(identityLosses, fixtures.Count);

        var groups = (_fixtureStore?.GetAllGroups()
            .Select(g => new FixturesLogicalGroupState
            {
                Id = g.Id,
                Name = g.Name,
                GroupColor = g.GroupColor,
                Fixtures = g.FixtureIds.ToImmutableList().WithValueSemantics(),
                IsSelected = false,
                OrderPicked = true,
            })
            .ToImmutableList()) ?? ImmutableList<FixturesLogicalGroupState>.Empty;
        var outputSettings = OutputSettings.ToImmutableList().WithValueSemantics();
        var videoScenes = VideoScenes.ToImmutableList().WithValueSemantics();

        return new Data.Fixtures.Show
        {
            Fixtures = fixtures.WithValueSemantics(),
            Groups = groups.WithValueSemantics(),
            Name = Name,
            OutputSettings = outputSettings,
            VideoScenes = videoScenes,
        };
    }

    /// <summary>
    /// Writes the one-shot <c>fixture-identity-loss</c> diagnostic if the save captured any
    /// identity-less fixtures. Guarded by <see cref="_identityLossReported"/>'s
    /// <see cref="Interlocked.CompareExchange(ref int,int,int)"/> so the first save emits one
    /// envelope and every subsequent save on this instance no-ops.
    /// </summary>
    private void EmitIdentityLossDiagnostic(
        List<(string manufacturer, FixtureSource source, int channelCount, bool active)> identityLosses,
        int totalFixtures)
    {
        if (identityLosses.Count == 0)
        {
            return;
        }

        // Only the first caller that flips the flag from 0 to 1 logs; later saves on this instance
        // skip the diagnostic even if new identity losses appear. The flag is never reset, so a
        // reloaded show on the same instance stays silent.
        if (Interlocked.CompareExchange(ref _identityLossReported, 1, 0) != 0)
        {
            return;
        }

        // Every recorded loss is either active or a downgrade, so the two counts add up to the
        // affected count.
        var activeLeaks = identityLosses.Count(x => x.active);
        var silentDowngrades = identityLosses.Count - activeLeaks;
        var breakdown = identityLosses
            .GroupBy(x => (x.manufacturer, x.channelCount, kind: x.active ? "active_leak" : "silent_downgrade"))
            .Select(g => new Dictionary<string, object>
            {
                ["manufacturer"] = g.Key.manufacturer,
                ["channel_count"] = g.Key.channelCount,
                ["kind"] = g.Key.kind,
                ["count"] = g.Count(),
            })
            .ToList();

        Logger?.LogDiagnostic(
            "fixture-identity-loss",
            $"Fixture identity loss at save: {identityLosses.Count} fixture(s) missing library identity " +
            $"(active_leak={activeLeaks}, silent_downgrade={silentDowngrades})",
            new Dictionary<string, object>
            {
                ["affected_count"] = identityLosses.Count,
                ["total_fixtures_in_show"] = totalFixtures,
                ["active_leak_count"] = activeLeaks,
                ["silent_downgrade_count"] = silentDowngrades,
                ["breakdown"] = breakdown,
            },
            ["fixture-identity-loss"]);
    }

    /// <summary>
    /// Single mapper from a state-DB <see cref="FixtureRecord"/> row to a persisted
    /// <see cref="FixtureGroupState"/>, including its fader states built from the record's channels.
    /// </summary>
    /// <remarks>
    /// A fixture is recorded in <c>identityLosses</c> as an active leak when its source is
    /// CustomAdHoc / InMemoryFromGdtf and it lacks a database id or mode, and as a silent
    /// downgrade when its source is Unknown and its manufacturer is set and not DORMEREL.
    /// </remarks>
    private static FixtureGroupState MapFixtureGroupRecord(
        FixtureRecord record,
        List<(string manufacturer, FixtureSource source, int channelCount, bool active)> identityLosses)
    {
        // DMX universes are 1-based with 512 channels each, so universe 2 channel 10 gives
        // (2-1)*512+10 = 522. A universe or start channel of 0 can yield zero or a negative value,
        // which the DmxAddress check below treats as unassigned.
        var startAddr = (record.Universe - 1) * AppConstraints.UniverseSize + record.StartChannel;
        var isNonDmx = !string.IsNullOrEmpty(record.Manufacturer)
                  && !string.Equals(record.Manufacturer, "DORMEREL", StringComparison.OrdinalIgnoreCase);
        // The `is ... or ...` pattern binds tighter than &&, so the check reads as (source is
        // CustomAdHoc or InMemoryFromGdtf) and (no database id or no mode).
        var isActiveLeak = record.Source is FixtureSource.Manual or FixtureSource.Gdtf
                  && (record.DatabaseId == Guid.Empty || string.IsNullOrEmpty(record.Mode));
        // An Unknown source with an empty manufacturer, or with DORMEREL in any casing, is not
        // counted as a downgrade.
        var isSilentDowngrade = record.Source == FixtureSource.Unknown && isNonDmx;
        if (isActiveLeak || isSilentDowngrade)
        {
            // The bool records which kind it was, so the diagnostic can split active leaks from
            // silent downgrades without re-evaluating the record.
            identityLosses.Add((record.Manufacturer, record.Source, record.ChannelCount, isActiveLeak));
        }

        return new FixtureGroupState
        {
            Guid = record.Id,
            DatabaseId = record.DatabaseId,
            FixtureName = record.Name,
            FixtureOriginalName = record.Name,
            Manufacturer = record.Manufacturer,
            Mode = record.Mode,
            Color = record.Color,
            IsFavourite = record.IsFavourite,
            DmxAddress = startAddr > 0
                ? new DmxAddress { Start = startAddr, End = startAddr + record.ChannelCount - 1 }
                : null,
            DmxAddressTitle = startAddr > 0 ? $"U{record.Universe}:{record.StartChannel}" : "",
            FixtureSize = $"({record.ChannelCount}Ch)",
            Faders = BuildFaderStatesFromChannels(record.Channels, startAddr),
            LedStripId = record.LedStripId,
        };
    }

    /// <summary>
    /// Projects channel records to persisted fader states, translating offset-relative
    /// channel coordinates into absolute DMX addresses (<paramref name="absoluteStart"/>
    /// + <see cref="ChannelRecord.Offset"/>) and providing mapping-name fallback (channel's
    /// own name, then descriptor's default name).
    /// </summary>
    public static ImmutableListWithValueSemantics BuildFaderStatesFromChannels(
        ImmutableArray<ChannelRecord> channels,
        int absoluteStart)
    {
        // Each fader's address is the fixture's absolute start plus the channel offset, so offset
        // 0 lands on the start address itself; when the fixture has no address, the start can be
        // zero or negative and these values carry that through.
        return channels.Select(ch => new FixtureFaderState
        {
            Id = ch.Id,
            DmxAddress = absoluteStart + ch.Offset,
            MappingName = !string.IsNullOrEmpty(ch.MappingName)
                ? ch.MappingName
                : ch.Metadata.Name,
        }).ToImmutableList().WithValueSemantics();
    }

    public void AppendOutputSettings(IEnumerable<Data.OutputConfig> outputSettings, ISet<string> knownDeviceIds)
    {
        Guard.IsNotNull(outputSettings);
        Guard.IsNotNull(knownDeviceIds);

        // The merged result is copied into a new array, so OutputSettings never holds a lazy query
        // over the previous value.
        OutputSettings = [.. OutputSettingsMergePolicy.Merge(OutputSettings, outputSettings, knownDeviceIds)];
    }
}
