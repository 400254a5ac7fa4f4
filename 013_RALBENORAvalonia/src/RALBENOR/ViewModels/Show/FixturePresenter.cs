using Avalonia.Input;
using RALBENOR.Avalonia.Views.Controls.Utils;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Utils;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using ReactiveUI;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Runtime.InteropServices;

namespace RALBENOR.ViewModels.Show;

/// <summary>
/// Display presenter for one fixture instance placed in a show.
/// Holds the fixture record, UI state (selection, group membership, spotlight) and
/// materialised faders. Use <see cref="UpdateFromRecord"/> for reactive updates
/// and <see cref="CreateMemento"/> for round-trip capture.
/// </summary>
[ShowScoped]
public sealed class FixturePresenter : ReactiveObject, IWeight, ISelectionDisplay
{
    public delegate void MapHandler(Guid guid);
    public delegate void RenameHandler(Guid guid);
    public delegate void DeleteHandler(Guid guid);
    public delegate void SelectHandler(FixtureClick click);
    public delegate void ClickHandler(FixturePresenter fixture, PointerPressedEventArgs e);
    public delegate void KeyDownHandler(KeyEventArgs e);

    // ReSharper disable once InconsistentNaming
    private FixtureRecord _record;

    private readonly IRalbenorDataConverter _converter;
    private readonly ILocalizationViewModel _localization;
    private List<IFaderViewModel>? _faders;
    private List<IFaderViewModel>? _allFadersIncludingVirtual;
    // ReSharper disable once InconsistentNaming
    private DmxAddress? _dmxAddress;
    private bool _isSelected;
    private bool _isGroupMember;
    private bool _isSpotlit;
    private bool _isPatchable = true;

    public FixturePresenter(
        FixtureRecord record,
        IRalbenorDataConverter ralbenorDataConverter,
        IConfigurationStore configStore,
        IProgrammerState programmerState,
        ILocalizationViewModel? localization = null,
        IMutationDispatcher? dispatcher = null,
        IChannelKindResolver? resolver = null,
        IModeService? modeService = null)
    {
        _record = record;
        _converter = ralbenorDataConverter;
        // A missing localization is passed on to the faders as null.
        _localization = localization!;
        ConfigStore = configStore;
        Dispatcher = dispatcher;
        ProgrammerState = programmerState;
        Resolver = resolver;
        ModeService = modeService;

        FixtureId = record.Id;
        FixtureName = record.Name;
        FixtureOriginalName = record.Name;
        IsLedMapped = record.IsLedMapped;
        IsFavourite = record.IsFavourite;
        FixtureSize = $"{record.ChannelCount} Ch";
        DeleteFixtureCommand = ReactiveCommand.Create<Guid>((guid) => { OnDelete?.Invoke(guid); });
        RenameFixtureCommand = ReactiveCommand.Create<Guid>((guid) => { OnRename?.Invoke(guid); });
        MapFixtureCommand = ReactiveCommand.Create<Guid>((guid) => { OnBindToVst?.Invoke(guid); });
        SelectionCommand = ReactiveCommand.Create<FixtureClick>((click) => { OnSelect?.Invoke(click); });

        // Universes are one-based and each holds 512 channels: universe 2, start channel 5 gives
        // flat address 517, and 8 channels span 517 to 524. A result of 0 or below leaves the
        // fixture with no address.
        var flatAddress = (record.Universe - 1) * AppConstraints.UniverseSize + record.StartChannel;
        DmxAddress = flatAddress > 0
            ? new DmxAddress { Start = flatAddress, End = flatAddress + record.ChannelCount - 1 }
            : null;
    }

    /// <summary>
    /// Fast path constructor: materialises faders immediately from pre-built runtime faders
    /// (see <see cref="MaterializeFaders"/>).
    /// </summary>
    public FixturePresenter(
        FixtureRecord record,
        IReadOnlyList<FaderState> runtimeFaders,
        IRalbenorDataConverter ralbenorDataConverter,
        IConfigurationStore configStore,
        IProgrammerState programmerState,
        ILocalizationViewModel? localization = null,
        IMutationDispatcher? dispatcher = null,
        IChannelKindResolver? resolver = null,
        IModeService? modeService = null)
        : this(record, ralbenorDataConverter, configStore, programmerState, localization, dispatcher, resolver, modeService)
    {
        Dictionary<int, (FaderState State, int Index)>? faderByDmx = null;
        if (runtimeFaders != null)
        {
            faderByDmx = new Dictionary<int, (FaderState, int)>(runtimeFaders.Count);
            for (var i = 0; i < runtimeFaders.Count; i++)
            {
                var f = runtimeFaders[i];
                // TryAdd keeps the first fader at each DMX address, so on a duplicate address the
                // earlier entry and its index win.
                faderByDmx.TryAdd(f.DmxAddress, (f, i));
            }
        }
        MaterializeFaders(faderByDmx);
    }

    /// <summary>
    /// Builds the per-fixture FaderViewModel list from <see cref="FixtureRecord.Channels"/>.
    /// Called lazily from <see cref="Faders"/> and <see cref="DisplayFaders"/>, or eagerly by
    /// the runtime-fader constructor; does nothing once the list is built.
    /// </summary>
    public void MaterializeFaders(Dictionary<int, (FaderState State, int Index)>? faderByDmx,
        ICollection<FaderState>? pendingRegistrations = null)
    {
        if (_faders != null) return;

        var absStart = _record.AbsoluteStartAddress;
        // An unpatched fixture gets one empty list shared by both fields, so the fixture counts as
        // materialised and later reads do not retry.
        if (!IsPatched)
        {
            _faders = new List<IFaderViewModel>();
            _allFadersIncludingVirtual = _faders;
            return;
        }

        // When the caller didn't pass a pre-built dict, fall back to a dict over
        // IConfigurationStore.Current.ActiveFaders.
        if (faderByDmx == null)
        {
            var wire = ConfigStore?.Current?.ActiveFaders;
            if (wire != null && wire.Count > 0)
            {
                faderByDmx = new Dictionary<int, (FaderState, int)>(wire.Count);
                for (var i = 0; i < wire.Count; i++)
                {
                    var f = wire[i];
                    // As with the runtime list, the first active fader at a duplicated address
                    // wins, and its position in ActiveFaders becomes the fader index.
                    faderByDmx.TryAdd(f.DmxAddress, (f, i));
                }
            }
        }

        List<FaderState>? newFaders = null;
        var faders = new List<IFaderViewModel>(_record.Channels.Length);
        for (var ci = 0; ci < _record.Channels.Length; ci++)
        {
            var channel = _record.Channels[ci];
            // Virtual channels in the record get no DMX fader; the virtual dimmer, when present,
            // is added separately after this loop.
            if (channel.Metadata.Function == ChannelType.VirtualDimmer) continue;

            // The fader id uses the channel's position in the record, skipped virtual channels
            // included, so ids stay stable whatever the channel types.
            var faderId = _record.BaseFaderIndex + ci;
            var dmxAddress = absStart + channel.Offset;

            FaderState faderState;
            (FaderState State, int Index) tuple = default;
            var fromStore = faderByDmx != null && faderByDmx.TryGetValue(dmxAddress, out tuple);
            if (fromStore)
            {
                // Fader states are matched by DMX address, not id; if the stored state at this
                // address has a different id, a copy takes over the channel's id and this fixture
                // as owner.
                faderState = tuple.State.Id == channel.Id
                    ? tuple.State
                    : tuple.State with { Id = channel.Id, OwnerFixtureId = _record.Id };
                (newFaders ??= new List<FaderState>()).Add(faderState);
            }
            else
            {
                faderState = FaderState.Assemble(_record, channel, new FaderProgramData());
                (newFaders ??= new List<FaderState>()).Add(faderState);
            }

            // -1 marks a fader with no slot in the runtime or active list, so the state was
            // freshly assembled here.
            var faderIndex = fromStore ? tuple.Index : -1;

            var faderAddress = dmxAddress;
            var mappingName = !string.IsNullOrEmpty(channel.MappingName) ? channel.MappingName : channel.Metadata.Name;
            var is16BitFine = mappingName.EndsWith(" Fine", StringComparison.OrdinalIgnoreCase);
            // A channel is taken as the coarse half of a 16-bit pair when the next channel's
            // function name ends in " Fine"; a fine channel is never also marked coarse.
            var is16BitCoarse = !is16BitFine && ci + 1 < _record.Channels.Length &&
                _record.Channels[ci + 1].Metadata.Name.EndsWith(" Fine", StringComparison.OrdinalIgnoreCase);

            var metadata = channel.EnrichedMetadata ?? new ChannelMetadata
            {
                Name = mappingName,
                ChannelType = channel.Metadata.Function.IsFineVariant()
                    ? channel.Metadata.Function.CoarseVariant()
                    : channel.Metadata.Function,
                DefaultValue = channel.Metadata.DefaultValue,
                Is16BitFine = is16BitFine,
                Is16BitCoarse = is16BitCoarse,
                AttribId = faderId + 1,
                PairedChannelId = is16BitFine ? faderId : is16BitCoarse ? faderId + 2 : null
            };

            var stateWrapper = new FixtureFaderState
            {
                Id = channel.Id,
                DmxAddress = faderAddress,
                MappingName = mappingName,
                IsLocked = channel.IsLocked,
                Settings = new DmxChannelConfigState
                {
                    Name = mappingName,
                    Type = channel.Metadata.Function.ToString().ToUpperInvariant(),
                    Metadata = metadata
                }
            };

            var fader = new FaderViewModel(faderIndex, faderState, stateWrapper, _converter, _localization, ConfigStore, ProgrammerState);
            fader.Dispatcher = Dispatcher;
            fader.Resolver = Resolver;
            fader.ModeService = ModeService;
            fader.UndoableDispatch = UndoableDispatch;
            faders.Add(fader);
        }

        _faders = faders;

        if (_record.HasVirtualDimmer)
        {
            // Without a fixture store, a one-entry map holding just this record is passed, so the
            // effective dimmer can still be worked out for this fixture alone.
            var dimmerFixtures = FixtureStore?.Current?.Fixtures
                ?? System.Collections.Immutable.ImmutableDictionary<Guid, FixtureRecord>.Empty
                    .Add(_record.Id, _record);
            var dimmer = ConfigStore?.Current?.EffectiveVirtualDimmer(_record.Id, dimmerFixtures)
                         ?? (byte)255;
            var dimmerState = new FaderState
            {
                Id = VirtualDimmer.FaderId(_record.Id),
                DmxAddress = -1,
                Value = dimmer,
            };
            var dimmerWrapper = new FixtureFaderState
            {
                Id = dimmerState.Id,
                DmxAddress = -1,
                MappingName = "Virtual Dimmer",
                Settings = new DmxChannelConfigState
                {
                    Name = "Virtual Dimmer",
                    Type = "VIRTUALDIMMER",
                    Metadata = new ChannelMetadata
                    {
                        Name = "Virtual Dimmer",
                        ChannelType = ChannelType.VirtualDimmer,
                        DefaultValue = 255,
                    },
                },
            };
            var dimmerFader = new FaderViewModel(
                faderIndex: -1,
                runtimeState: dimmerState,
                structure: dimmerWrapper,
                ralbenorDataConverter: _converter,
                localization: _localization,
                configStore: ConfigStore,
                programmerState: ProgrammerState,
                virtualDimmerFixtureId: _record.Id);
            dimmerFader.Dispatcher = Dispatcher;
            dimmerFader.Resolver = Resolver;
            dimmerFader.ModeService = ModeService;
            dimmerFader.UndoableDispatch = UndoableDispatch;
            var combined = new List<IFaderViewModel>(1 + faders.Count);
            // SetCount sizes the list so its span can be filled directly; the DMX faders come
            // first and the dimmer always sits last.
            CollectionsMarshal.SetCount(combined, 1 + faders.Count);
            var span = CollectionsMarshal.AsSpan(combined);
            var faderSpan = CollectionsMarshal.AsSpan(faders);
            faderSpan.CopyTo(span[..faderSpan.Length]);
            span[faderSpan.Length] = dimmerFader;
            // Only the full list holds the dimmer; _faders keeps just the DMX channels, which is
            // what DisplayFaders returns.
            _allFadersIncludingVirtual = combined;
        }
        else
        {
            _allFadersIncludingVirtual = faders;
        }

        if (newFaders is { Count: > 0 })
        {
            // When the caller passes a collection, states are only added to it and nothing is
            // dispatched, so the caller can register many fixtures in one batch.
            if (pendingRegistrations != null)
            {
                // Defer registration to the caller.
                foreach (var s in newFaders) pendingRegistrations.Add(s);
            }
            else
            {
                // Route new fader registrations through the mutation dispatcher.
                Dispatcher?.Dispatch(new EnsureFaderStates(newFaders));
            }
        }
        // The commands are built in the constructor, and rebuilt here only if they were cleared;
        // they survive InvalidateFaders and only forward to the events, which may have no handlers.
        if (DeleteFixtureCommand == null)
        {
            DeleteFixtureCommand = ReactiveCommand.Create<Guid>((guid) => { OnDelete?.Invoke(guid); });
            RenameFixtureCommand = ReactiveCommand.Create<Guid>((guid) => { OnRename?.Invoke(guid); });
            MapFixtureCommand = ReactiveCommand.Create<Guid>((guid) => { OnBindToVst?.Invoke(guid); });
            SelectionCommand = ReactiveCommand.Create<FixtureClick>((click) => { OnSelect?.Invoke(click); });
        }
    }

    [Conditional("DEBUG")]
    private void VerifyFadersRegistered()
    {
        var wire = ConfigStore?.Current?.ActiveFaders;
        // Only reads the count of active faders and checks nothing; in non-DEBUG builds calls to
        // it are removed.
        if (wire != null) _ = wire.Count;
    }

    /// <summary>
    /// Debug cross-check: logs every materialised fader whose id is missing from the
    /// given set of registered fader ids.
    /// </summary>
    [Conditional("DEBUG")]
    public void VerifyFadersRegistered(IReadOnlySet<Guid> registered)
    {
        // An empty registered set is taken as nothing to check, so every fader is not reported as
        // orphaned.
        if (registered.Count == 0 || _faders is not { Count: > 0 }) return;
        foreach (var fvm in _faders)
        {
            if (!registered.Contains(fvm.Id))
                ClaudeDebugLog.Write($"[MaterializeFaders] ORPHANED GUID: fader {fvm.Id} at addr {fvm.DmxAddress} NOT in ConfigStore!");
        }
    }

    public Guid FixtureId { get; }
    /// <summary>
    /// Per-program runtime identity carried by the record; same value as <see cref="FixtureId"/>.
    /// </summary>
    public Guid InstanceId => FixtureId;
    /// <summary>
    /// Canonical DB row id carried by the record.
    /// </summary>
    public Guid DatabaseId => _record.DatabaseId;
    public string Manufacturer => _record.Manufacturer;
    public string Mode => _record.Mode;
    public FixtureSource Source => _record.Source;

    public string FixtureName { get; set; }
    public string FixtureOriginalName { get; set; }
    public uint Color
    {
        // A stored colour of 0 is treated as unset, and a colour derived from the fixture id is
        // shown instead.
        get => _record.Color == 0u ? ColorUtils.DeterministicArgb(_record.Id) : _record.Color;
    }
    public DmxAddress? DmxAddress
    {
        get => _dmxAddress;
        set
        {
            ReactiveUI.IReactiveObjectExtensions.RaiseAndSetIfChanged(this, ref _dmxAddress, value);
            // DmxAddressTitle is computed from the address, so it is raised on every set, even
            // when the address did not change.
            this.RaisePropertyChanged(nameof(DmxAddressTitle));
        }
    }
    public string DmxAddressTitle => _dmxAddress?.ToUniverseLabel() ?? "";

    public string FixtureSize { get; set; }
    public bool IsLedMapped { get; set; }
    public bool IsFavourite { get; set; }
    public bool IsSelected
    {
        get => _isSelected;
        private set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
    void ISelectionDisplay.ShowSelected(bool selected) => IsSelected = selected;
    public bool IsGroupMember
    {
        get => _isGroupMember;
        set => this.RaiseAndSetIfChanged(ref _isGroupMember, value);
    }
    public bool IsSpotlit
    {
        get => _isSpotlit;
        set => this.RaiseAndSetIfChanged(ref _isSpotlit, value);
    }

    public bool IsPureLedStrip => _record.Source == FixtureSource.LedStrip;

    /// <summary>
    /// True once <see cref="MaterializeFaders"/> has built the fader list.
    /// </summary>
    public bool AreFadersMaterialized => _allFadersIncludingVirtual != null;

    /// <summary>
    /// Drops any materialised fader list so the next access rebuilds from
    /// <see cref="_record"/>.
    /// </summary>
    public void InvalidateFaders()
    {
        _faders = null;
        _allFadersIncludingVirtual = null;
    }

    /// <summary>
    /// Materialised faders INCLUDING the synthetic Virtual Dimmer. Reading this property
    /// triggers materialisation on first access; setting it also derives the list
    /// without virtual faders.
    /// </summary>
    public List<IFaderViewModel> Faders
    {
        get
        {
            // Materialisation runs once per cache; it is skipped on later reads until
            // InvalidateFaders clears both lists.
            if (_allFadersIncludingVirtual == null) MaterializeFaders(null);
            return _allFadersIncludingVirtual ?? [];
        }
        set
        {
            _allFadersIncludingVirtual = value;
            // A setter given null clears both lists, so the next read rebuilds them from the
            // record.
            _faders = value?.Where(f => !f.IsVirtual).ToList();
        }
    }

    /// <summary>
    /// Materialised faders WITHOUT the synthetic Virtual Dimmer.
    /// </summary>
    public List<IFaderViewModel> DisplayFaders
    {
        get
        {
            if (_faders == null) MaterializeFaders(null);
            return _faders ?? [];
        }
    }

    /// <summary>Direct accessor for the wire-form record.</summary>
    public FixtureRecord Record => _record;

    /// <summary>
    /// True when this instance occupies a real DMX address.
    /// </summary>
    public bool IsPatched => _record.AbsoluteStartAddress > 0;

    public List<DmxAddressMappingViewModel> Mappings { get; set; } = [];

    public IConfigurationStore? ConfigStore { get; set; }
    public IFixtureStore? FixtureStore { get; set; }

    /// <summary>
    /// Undoable mutation dispatcher handed to the materialised faders.
    /// </summary>
    public IUndoableDispatch? UndoableDispatch { get; set; }

    /// <summary>
    /// Mutation dispatcher used to register newly-allocated fader states and
    /// handed to the materialised faders.
    /// </summary>
    public IMutationDispatcher? Dispatcher { get; set; }
    public IProgrammerState ProgrammerState { get; set; }
    public IModeService? ModeService { get; set; }

    public IChannelKindResolver? Resolver { get; set; }

    public event EventHandler<DmxAddress?>? DmxAddressChanged;
    public event MapHandler? OnBindToVst;
    public event ClickHandler? OnClick;
    public event DeleteHandler? OnDelete;
    public event RenameHandler? OnRename;
    public event SelectHandler? OnSelect;

    /// <summary>
    /// Delete, Rename, Map, and Selection commands
    /// </summary>
    public ReactiveCommand<Guid, Unit> DeleteFixtureCommand { get; set; }
    public ReactiveCommand<Guid, Unit> MapFixtureCommand { get; set; }
    public ReactiveCommand<Guid, Unit> RenameFixtureCommand { get; set; }
    public ReactiveCommand<FixtureClick, Unit> SelectionCommand { get; set; }

    /// <summary>
    /// For sorting by DMX address.
    /// </summary>
    public double Weight => DmxAddress?.Start ?? int.MaxValue;

    /// <summary>
    /// Manufacturer + Name + Mode.
    /// </summary>
    public string FriendlyName => $"{Manufacturer} {FixtureName} {Mode}".Trim();

    public bool IsPatchable
    {
        get => _isPatchable;
        set => this.RaiseAndSetIfChanged(ref _isPatchable, value);
    }

    /// <summary>
    /// Whether faders have been materialized and the list is not empty.
    /// </summary>
    public bool IsInited()
    {
        // An unpatched fixture also has an empty list, so this is false for it even after
        // materialisation.
        return _faders is { Count: > 0 };
    }

    public bool IsUiInitialized { get; set; } = false;

    /// <summary>
    /// Raises <see cref="DmxAddressChanged"/> with the given address.
    /// </summary>
    public void RaiseDmxAddressChanged(DmxAddress? address)
    {
        DmxAddressChanged?.Invoke(this, address);
    }

    /// <summary>
    /// Raises <see cref="OnClick"/> for a pointer press on this fixture.
    /// </summary>
    public void FireClick(PointerPressedEventArgs e)
    {
        OnClick?.Invoke(this, e);
    }

    #region State Management

    /// <summary>
    /// Updates this fixture's display state from a newly-read <see cref="FixtureRecord"/>.
    /// </summary>
    public void UpdateFromRecord(FixtureRecord updated)
    {
        // Colour is read before the record is replaced, since Color is derived from the record and
        // cannot be compared afterwards.
        var priorColor = _record.Color;
        _record = updated;

        // FixtureName may have been edited locally, so the incoming name is compared with it
        // rather than with the old record.
        if (updated.Name != FixtureName)
        {
            FixtureName = updated.Name;
            this.RaisePropertyChanged(nameof(FixtureName));
        }
        if (updated.Color != priorColor)
        {
            // The property is a derived getter, not a stored field.
            this.RaisePropertyChanged(nameof(Color));
        }
        if (updated.IsLedMapped != IsLedMapped)
        {
            IsLedMapped = updated.IsLedMapped;
            this.RaisePropertyChanged(nameof(IsLedMapped));
        }
        if (updated.IsFavourite != IsFavourite)
        {
            IsFavourite = updated.IsFavourite;
            this.RaisePropertyChanged(nameof(IsFavourite));
        }
    }

    /// <summary>
    /// Replaces this presenter's record with a copy whose Universe and
    /// StartChannel fields are updated.
    /// </summary>
    public void UpdateRecordAddress(ushort universe, ushort startChannel)
        => _record = _record with { Universe = universe, StartChannel = startChannel };

    /// <summary>
    /// Creates a memento for persistence
    /// </summary>
    public FixtureGroupState CreateMemento()
    {
        return new FixtureGroupState
        {
            Guid = FixtureId,
            DatabaseId = _record.DatabaseId,
            Id = 0,
            FixtureName = FixtureName,
            FixtureOriginalName = FixtureOriginalName,
            FixtureSize = FixtureSize,
            Manufacturer = _record.Manufacturer,
            Mode = _record.Mode,
            Color = Color,
            DmxAddress = DmxAddress,
            DmxAddressTitle = DmxAddressTitle,
            IsFavourite = IsFavourite,
            Faders = DisplayFaders.Select(f => new FixtureFaderState
            {
                Id = f.Id,
                DmxAddress = f.DmxAddress,
                MappingName = f.MappingName,
                IsLocked = f.IsLocked,
            }).ToImmutableList().WithValueSemantics()
        };
    }

    public FavouriteEntry ToFavouriteEntry()
    {
        // Exclude virtual dimmer channels — they are not patched.
        var names = _record.Channels
            .Where(c => c.Metadata.Function != ChannelType.VirtualDimmer)
            .Select(c => c.MappingName.Length > 0 ? c.MappingName : c.Metadata.Name)
            .ToArray();
        return new FavouriteEntry
        {
            DatabaseId = _record.DatabaseId,
            Source = _record.Source,
            Manufacturer = Manufacturer,
            FixtureName = FixtureName,
            Mode = Mode,
            ChannelCount = (ushort)names.Length,
            ChannelNames = names,
            Color = Color,
        };
    }

    #endregion
}
