/*
 * Keeps one fader channel's runtime state in an immutable FaderState snapshot, replaced through
 * with-expressions, and exposes its fields as notifying properties for the UI. Each user-facing
 * setter updates the snapshot and raises change notifications. It then either flushes a field
 * group to the configuration store through FaderWriter or, for sound settings, dispatches a single
 * audio binding mutation; both are skipped while ConfigStore or Dispatcher is unset. State coming
 * from the store arrives through RefreshState, RefreshBindings and RefreshVirtualDimmerValue,
 * which notify only on changed fields and never write back. Drags are staged in a separate drag
 * value and committed on release, and the programmer state is told when a channel is grabbed,
 * updated, released or cleared.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Data;
using RALBENOR.ViewModels;
using RALBENOR.Data.Enums;
using RALBENOR.Data.DmxValueCalculator;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Merge;
using RALBENOR.Mutations;
using RALBENOR.Mutations.Show;
using RALBENOR.Utils;
using ReactiveUI.SourceGenerators;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using Splat;

namespace RALBENOR.ViewModels.Show
{
    /// <summary>
    /// Per-channel state for a fader: holds its value, bounds and automation
    /// bindings and writes changes to the programmer and the configuration store.
    /// </summary>
    public sealed partial class FaderViewModel : ReactiveObject, IFaderViewModel, ISelectionDisplay
    {
        private readonly bool _isOptimizedForLedMapping;
        /// <summary>
        /// When set, the fader drives a virtual dimmer: flushes send only the clamped value and
        /// audio bindings are not dispatched. It is set only by the preferred constructor.
        /// </summary>
        private readonly Guid? _virtualDimmerFixtureId;

        /// <summary>
        /// Cache of runtime configuration state (values, bindings, etc).
        /// Replaced wholesale via <c>current with { ... }</c>.
        /// </summary>
        private FaderState _cachedState = new();

        /// <summary>Cache of structural fixture data.</summary>
        private FixtureFaderState? _structure;

        /// <summary>
        /// Mirrors of the snapshot's Id and DmxAddress; the Id and DmxAddress setters keep both
        /// copies equal.
        /// </summary>
        private Guid _id;
        private int _dmxAddress;

        /// <summary>
        /// OnClick is raised by Click, OnDoubleClick by the double-click command and ValueMoveEvent
        /// by MoveValue; none of them changes state here.
        /// </summary>
        public event IFaderViewModel.ClickHandler? OnClick;
        public event IFaderViewModel.DoubleClickHandler? OnDoubleClick;
        public event IFaderViewModel.ValueMoveEventHandler? ValueMoveEvent;

        /// <summary>
        /// Flat fader index. -1 means unassigned.
        /// </summary>
        private int _faderIndex = -1;

        private RALBENOR.Utils.IRalbenorDataConverter RalbenorDataConverter { get; }

        private ILocalizationViewModel Localization { get; }

        /// <summary>Config store, set by screens that opt into stateful editing.</summary>
        public IConfigurationStore? ConfigStore { get; set; }
    
    /// <summary>Mutation dispatcher for UI-side writes (null until injected).</summary>
    public IMutationDispatcher? Dispatcher { get; set; }

    /// <summary>Programmer state (null until injected).</summary>
    public IProgrammerState? ProgrammerState { get; set; }

    /// <summary>Resolves a fader id to its attribute key. Null in non-UI contexts.</summary>
    public IChannelKindResolver? Resolver { get; set; }

    /// <summary>Mode service for reading current mode. Null in non-UI contexts.</summary>
    public IModeService? ModeService { get; set; }
    
    /// <summary>Undoable dispatch. Null in non-UI contexts.</summary>
    public IUndoableDispatch? UndoableDispatch { get; set; }
    
    /// <summary>Sets the flat fader index.</summary>
    public void SetFaderIndex(int index)
    {
        _faderIndex = index;
    }

    /// <summary>Explicit flush: send full structural state to server.</summary>
    public void CommitState() => FlushToConfigStore(FaderFields.All);

    /// <summary>Projects the cached state to the config store for the given fields.</summary>
    private void FlushToConfigStore(FaderFields fields)
    {
        // Both the store and the dispatcher must be injected; until then edits stay in the local
        // snapshot only, and a later CommitState can send all fields at once.
        if (ConfigStore is null || Dispatcher is null) return;
        // A writer is built per flush so it uses the current UndoableDispatch and ModeService,
        // either of which may be null.
        FaderWriter faderWriter = new(Dispatcher, UndoableDispatch, ModeService);
        if (VirtualDimmerFixtureId is { } dimmerFixtureId)
        {
            // Virtual dimmers take a byte, so the value is clamped into the DMX bounds first and
            // the cast cannot wrap; the cast drops the fraction, e.g. 12.7 becomes 12. The
            // requested field group is ignored on this path.
            byte value = (byte)Math.Clamp(_cachedState.Value, AppConstraints.MinDmxValue, AppConstraints.MaxDmxValue);
            // Inside a batch update the context collects the value for later sending, so nothing
            // is sent here.
            if (FaderBatchUpdateContext.TryCollectVirtualDimmer(dimmerFixtureId, value, faderWriter))
                return;
            faderWriter.Send(new SetVirtualDimmerValue(dimmerFixtureId, value), FaderFields.Value);
            return;
        }
        Guid id = _cachedState.Id;
        FaderProgramData data = FaderProgramData.FromFaderState(_cachedState);
        FaderState interaction = _cachedState;
        // The key is null when no Resolver is injected and is passed through unchanged.
        AttributeKey? key = Resolver?.ResolveKey(id);
        // Same batching rule as above: a collecting batch takes over the flush; otherwise it is
        // sent at once with only the requested fields.
        if (FaderBatchUpdateContext.TryCollectFlush(id, fields, data, interaction, key, faderWriter))
            return;
        faderWriter.Send(new FlushFader(id, fields, data, interaction, key), fields);
    }

    /// <summary>Sends the audio binding as one transaction so level/attack/release/band stay consistent.</summary>
    private void DispatchAudioBinding()
    {
        // Same injection precondition as FlushToConfigStore; virtual dimmer faders carry no audio
        // binding, so nothing is sent for them.
        if (ConfigStore is null || Dispatcher is null) return;
        if (VirtualDimmerFixtureId is not null) return;
        // All four sound fields are read from the snapshot after the caller's change, so one
        // mutation carries the full binding even when only one field moved.
        Dispatcher.Dispatch(new SetFaderAudioBinding(
            _cachedState.Id,
            _cachedState.SoundLevel,
            _cachedState.SoundAttack,
            _cachedState.SoundRelease,
            _cachedState.SoundBandIndex));
    }

    /// <summary>Applies a new runtime state and raises notifications for the fields that changed.</summary>
    public void RefreshState(FaderState newState)
    {
        // The snapshot is swapped first so handlers that read properties during notification
        // already see the new state. Only the listed fields notify; Id, DmxAddress and the byte
        // bounds change silently. Nothing is flushed, since this state comes from outside.
        FaderState old = _cachedState;
        _cachedState = newState;
        // Value is compared at four-digit precision so floating-point noise in incoming state does
        // not repaint the fader.
        if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(old.Value, newState.Value))
            this.RaisePropertyChanged(nameof(UserValue));
        if (old.SoundLevel     != newState.SoundLevel)     this.RaisePropertyChanged(nameof(SoundLevel));
        if (old.SoundAttack    != newState.SoundAttack)    this.RaisePropertyChanged(nameof(SoundAttack));
        if (old.SoundRelease   != newState.SoundRelease)   this.RaisePropertyChanged(nameof(SoundRelease));
        if (old.SoundBandIndex != newState.SoundBandIndex) this.RaisePropertyChanged(nameof(BandIndex));
        if (old.VstId          != newState.VstId)          this.RaisePropertyChanged(nameof(VstId));
        if (old.MidiEventType  != newState.MidiEventType)  this.RaisePropertyChanged(nameof(MidiEventType));
        if (old.MidiEventId    != newState.MidiEventId)    this.RaisePropertyChanged(nameof(MidiEventId));
        if (old.MidiEventChannel != newState.MidiEventChannel)
            this.RaisePropertyChanged(nameof(MidiEventChannel));
        if (old.Inverted   != newState.Inverted)   this.RaisePropertyChanged(nameof(Inverted));
        if (old.IsLocked   != newState.IsLocked)   this.RaisePropertyChanged(nameof(IsLocked));
        if (!old.Minimum.Equals(newState.Minimum)) this.RaisePropertyChanged(nameof(Minimum));
        if (!old.Maximum.Equals(newState.Maximum)) this.RaisePropertyChanged(nameof(Maximum));
    }

    /// <summary>Refreshes binding fields from a committed cache entry without touching transient runtime fields.</summary>
    public void RefreshBindings(FaderState committed)
    {
        FaderState current = _cachedState;
        // When all eight binding fields are equal there is nothing to do, and neither field
        // notifications nor the effective-binding refresh are raised.
        if (current.MidiEventType == committed.MidiEventType
            && current.MidiEventChannel == committed.MidiEventChannel
            && current.MidiEventId == committed.MidiEventId
            && current.VstId == committed.VstId
            && current.SoundLevel == committed.SoundLevel
            && current.SoundAttack == committed.SoundAttack
            && current.SoundRelease == committed.SoundRelease
            && current.SoundBandIndex == committed.SoundBandIndex)
            return;
        // Only binding fields are copied; Value, bounds and lock state keep their local values, so
        // an edit in progress is not overwritten.
        RefreshState(current with
        {
            MidiEventType     = committed.MidiEventType,
            MidiEventChannel  = committed.MidiEventChannel,
            MidiEventId       = committed.MidiEventId,
            VstId             = committed.VstId,
            SoundLevel        = committed.SoundLevel,
            SoundAttack       = committed.SoundAttack,
            SoundRelease      = committed.SoundRelease,
            SoundBandIndex    = committed.SoundBandIndex,
        });
        // Effective bindings merge the snapshot with the live layer, so they must be re-read after
        // the committed fields change.
        NotifyEffectiveBindingsChanged();
    }
    
    /// <summary>Applies a virtual dimmer value from the authoritative programmer broadcast.</summary>
    public void RefreshVirtualDimmerValue(byte value)
    {
        // This is compared before RefreshState swaps the snapshot and uses exact inequality, while
        // RefreshState's UserValue notification uses four-digit precision.
        bool liveOverrideChanged = _cachedState.Value != value;
        RefreshState(_cachedState with { Value = value });
        // IsLiveOverride is computed, so it needs its own notification when the value moved.
        if (liveOverrideChanged)
            this.RaisePropertyChanged(nameof(IsLiveOverride));
    }

    /// <summary>
    /// Delegates with isLedMapped false, so the double-click command is prepared lazily.
    /// </summary>
    public FaderViewModel(
        IRalbenorDataConverter ralbenorDataConverter,
        ILocalizationViewModel localization) : this(ralbenorDataConverter, localization, isLedMapped: false) { }

    public FaderViewModel(
        IRalbenorDataConverter ralbenorDataConverter,
        ILocalizationViewModel localization,
        bool isLedMapped)
    {
        RalbenorDataConverter = ralbenorDataConverter;
        Localization = localization;
        // Goes through the Id setter, so the snapshot's Id also receives the new Guid.
        Id = Guid.NewGuid();
        
        // LED-mapped faders skip preparing the double-click command; DoubleClickCommand still
        // creates it on first read.
        if(isLedMapped)
        {
            _isOptimizedForLedMapping = true;
            return;
        }
        _doubleClickCommand = new Lazy<ICommand>(CreateDoubleClickCommand);
    }

    /// <summary>Preferred construction path: projects runtime values and structure.</summary>
    public FaderViewModel(
        int faderIndex,
        FaderState runtimeState,
        FixtureFaderState structure,
        IRalbenorDataConverter ralbenorDataConverter,
        ILocalizationViewModel localization,
        IConfigurationStore configStore,
        IProgrammerState programmerState,
        Guid? virtualDimmerFixtureId = null)
        : this(ralbenorDataConverter, localization)
    {
        // Runs after the chained constructor, whose random Id is overwritten below by the
        // structure's Id.
        _faderIndex = faderIndex;
        // Assigned before the Id and DmxAddress setters below, so those setters compare against
        // the runtime state and only rewrite the snapshot when the structure differs.
        _cachedState = runtimeState;
        _structure = structure;
        ConfigStore = configStore;
        ProgrammerState = programmerState;
        _virtualDimmerFixtureId = virtualDimmerFixtureId;
        Id = structure.Id;
        DmxAddress = structure.DmxAddress;
        MappingName = structure.MappingName;
        // Written to the field so construction raises no change notification; Settings is built
        // lazily from the structure on first read.
        _displayValue = runtimeState.Value;
    }

    public FaderViewModel(
        FixtureFaderState state,
        IRalbenorDataConverter ralbenorDataConverter,
        ILocalizationViewModel localization) : this(ralbenorDataConverter, localization)
    {
        // Throws ArgumentNullException for a null state.
        Guard.IsNotNull(state, nameof(state));
        _structure = state;
        DmxAddress = state.DmxAddress;
        Id = state.Id;
        MappingName = state.MappingName;
        // This snapshot replaces the one the Id and DmxAddress setters just updated; the
        // structure's UserValue and BandIndex become Value and SoundBandIndex.
        _cachedState = new FaderState
        {
            Id             = state.Id,
            DmxAddress     = state.DmxAddress,
            Value          = state.UserValue,
            Inverted       = state.Inverted,
            IsLocked       = state.IsLocked,
            Minimum        = state.Minimum,
            Maximum        = state.Maximum,
            SoundLevel     = state.SoundLevel,
            SoundAttack    = state.SoundAttack,
            SoundRelease   = state.SoundRelease,
            SoundBandIndex = state.BandIndex,
            MidiEventType  = state.MidiEventType,
            MidiEventChannel = state.MidiEventChannel,
            MidiEventId    = state.MidiEventId,
            VstId          = state.VstId,
        };
        // Settings are converted eagerly here when localization is available; otherwise the
        // Settings getter tries again later.
        if (Localization != null)
            _settings = RalbenorDataConverter.ConvertToDmxChannelConfigViewModel(state.Settings, Localization);
        _displayValue = state.UserValue;
    }

    public Guid Id
    {
        get => _id;
        set
        {
            _id = value;
            // A new snapshot is made only when the Id differs, which keeps the mirror and the
            // snapshot equal.
            if (_cachedState.Id != value) _cachedState = _cachedState with { Id = value };
        }
    }

    public Guid? VirtualDimmerFixtureId => _virtualDimmerFixtureId;
    public bool IsVirtual => VirtualDimmerFixtureId is not null;

    public int DmxAddress
    {
        get => _dmxAddress;
        set
        {
            _dmxAddress = value;
            if (_cachedState.DmxAddress != value) _cachedState = _cachedState with { DmxAddress = value };
        }
    }

    public string MappingName { get; set; } = string.Empty;

    /// <summary>
    /// The merged value to render (0..255).
    /// Separate from <see cref="UserValue"/>, which is the live GUI-drag input.
    /// Notifies on change so the fader track repaints.
    /// </summary>
    private double _displayValue;
    public double DisplayValue
    {
        get => _displayValue;
        set
        {
            // A write within four-digit precision of the current value is dropped, so DisplayText
            // is not re-raised for noise.
            if (RALBENOR.Utils.Utils.Equals4DigitPrecision(_displayValue, value)) return;
            this.RaiseAndSetIfChanged(ref _displayValue, value);
            this.RaisePropertyChanged(nameof(DisplayText));
        }
    }

    /// <summary>The label shown on the fader; tracks <see cref="DisplayValue"/>.</summary>
    public string DisplayText => FormatDisplayText(DisplayValue);

    private SourceType _activeSource;
    public SourceType ActiveSource
    {
        get => _activeSource;
        set
        {
            if (_activeSource == value) return;
            this.RaiseAndSetIfChanged(ref _activeSource, value);
            // The badge text is computed from ActiveSource, so it is notified alongside it.
            this.RaisePropertyChanged(nameof(ActiveSourceDisplay));
        }
    }

    /// <summary>Project the merge priority winner for the source badge.</summary>
    public string ActiveSourceDisplay => ActiveSource switch
    {
        SourceType.None => "",
        SourceType.Resting => "Base",
        SourceType.FaderOverride => "Manual",
        SourceType.GoButton => "Osc",
        SourceType.Sound => "LED",
        SourceType.Audio => "Audio",
        SourceType.Midi => "MIDI",
        SourceType.Vst => "VST",
        SourceType.Playing => "Scene",
        SourceType.Sum => "Sub",
        _ => ""
    };

    /// <summary>
    /// Raised by ApplyRenderState after it has written the display value and source directly.
    /// </summary>
    public event Action? RenderStateApplied;
    /// <summary>Fires once when a drag is released (see <see cref="IsMoved"/>).</summary>
    public event Action? DragEnded;

    /// <summary>Pushes display + source in one shot and raises the redraw event once.</summary>
    public void ApplyRenderState(double displayValue, SourceType activeSource)
    {
        // Fields are written directly; listeners repaint once on RenderStateApplied instead of once
        // per property, and the bound readout once on DisplayText.
        bool valueChanged = !RALBENOR.Utils.Utils.Equals4DigitPrecision(DisplayValue, displayValue);
        // Compared against the backing field; DisplayValue on the line above returns that same
        // field.
        bool sourceChanged = _activeSource != activeSource;
        // When nothing changed no event fires at all, so repeated identical merges cause no
        // repaint.
        if (!valueChanged && !sourceChanged)
            return;
        if (valueChanged)
            _displayValue = displayValue;
        if (sourceChanged)
            _activeSource = activeSource;
        // DisplayValue, ActiveSource and ActiveSourceDisplay raise no property change on this
        // path; listeners must repaint from RenderStateApplied.
        RenderStateApplied?.Invoke();
        if (valueChanged)
            this.RaisePropertyChanged(nameof(DisplayText));
    }

    private double _dragValue;

    /// <summary>
    /// User-origin write to the fader value.
    /// <para>
    /// While <see cref="IsMoved"/> is true the drag lands in <c>_dragValue</c> instead
    /// and is committed on release.
    /// </para>
    /// </summary>
    public double UserValue
    {
        // During a drag the getter returns the staged value, so the control follows the pointer
        // while the snapshot keeps the last committed value.
        get => _isMoved ? _dragValue : _cachedState.Value;
        set
        {
            // During a drag only the staged value moves; no flush and no programmer change happen
            // until IsMoved goes false.
            if (_isMoved)
            {
                _dragValue = value;
                // Batch updates suppress the notification; the value is still stored.
                if (!FaderBatchUpdateContext.IsBatchUpdating)
                    this.RaisePropertyChanged(nameof(UserValue));
            }
            else if (!RALBENOR.Utils.Utils.Equals4DigitPrecision(_cachedState.Value, value))
            {
                // Reached only when the value differs at four-digit precision, so rewriting the
                // same value neither flushes nor clears the programmer.
                _cachedState = _cachedState with { Value = value };
                if (!FaderBatchUpdateContext.IsBatchUpdating)
                    this.RaisePropertyChanged(nameof(UserValue));
                // Flushes only the Value group; inside a batch the context may collect it instead.
                FlushToConfigStore(FaderFields.Value);
                // A direct write, such as the fixture panel's slider, takes the channel back from
                // the programmer, so the written value reaches the output; a user action holds it.
                if (!_writingByUserAction)
                    ProgrammerState?.ClearTargets([new ChannelTarget(Id)]);
            }
        }
    }

    /// <summary>
    /// True only while SetFaderValueByUserAction writes UserValue, which keeps the programmer entry
    /// in place for that write.
    /// </summary>
    private bool _writingByUserAction;

    /// <summary>
    /// Set while a drag is in flight (mouse/finger down).
    /// On release the drag value is committed and flushed, and the programmer entry is released.
    /// </summary>
    private bool _isMoved;
    public bool IsMoved
    {
        get => _isMoved;
        set
        {
            if (_isMoved == value) return;
            // The staged value is seeded from the snapshot before the flag flips, so the UserValue
            // getter does not jump when the drag starts.
            if (value && !_isMoved)
                _dragValue = _cachedState.Value;
            // Captured before the raise because _isMoved changes inside RaiseAndSetIfChanged.
            bool wasMoved = _isMoved;
            this.RaiseAndSetIfChanged(ref _isMoved, value);
            if (wasMoved && !value)
            {
                // Release commits and flushes before the programmer release and before UserValue
                // is raised, so listeners read the committed value.
                _cachedState = _cachedState with { Value = _dragValue };
                FlushToConfigStore(FaderFields.Value);
            }
            if (ProgrammerState is { } programmerState)
            {
                ChannelTarget target = new(Id);
                RalbenorMode? currentMode = ModeService?.CurrentMode;
                // Origin is ReceivedArtNet only in Artnet mode; with no ModeService the mode is
                // null and the origin is Browser.
                ProgrammerEntryOrigin origin = currentMode == RalbenorMode.Artnet
                    ? ProgrammerEntryOrigin.ReceivedArtNet
                    : ProgrammerEntryOrigin.Browser;
                // On press the channel is grabbed at the staged value, since UserValue already
                // returns it, clamped to 0..255 and truncated by the byte cast; on release it is
                // released.
                if (value)
                    programmerState.MarkGrabbed(target, (byte)Math.Clamp(UserValue, 0, 255), origin);
                else
                    programmerState.MarkReleased(target);
            }
            if (wasMoved && !value)
            {
                this.RaisePropertyChanged(nameof(UserValue));
                // Raised once per release, after the committed value is visible.
                DragEnded?.Invoke();
            }
        }
    }

    /// <summary>
    /// User and MIDI writes go through here: the lock is checked, the value is normalized, and the
    /// programmer entry is updated rather than cleared.
    /// </summary>
    public void SetFaderValueByUserAction(double faderValue)
    {
        //If Fader is locked by user it can't change its value
        if (_cachedState.IsLocked) return;
        // Clamped to 0..255 and rounded, e.g. 300.6 becomes 255 and -4 becomes 0.
        double normalizedValue = NormalizeValue(faderValue);
        // During a drag the value is only staged and committed on release; the programmer overlay
        // below is still updated.
        if (_isMoved)
            _dragValue = normalizedValue;
        else
        {
            // The flag stops the UserValue setter from clearing the programmer target, because
            // this write is meant to hold it.
            _writingByUserAction = true;
            UserValue = normalizedValue;
            _writingByUserAction = false;
        }
        // Runs even when the value equals the current one, keeping the programmer entry in step
        // with the latest input.
        RegisterProgrammerOverlay((byte)Math.Clamp(normalizedValue, 0, 255));
    }

    private void RegisterProgrammerOverlay(byte value)
    {
        // Without a programmer state nothing is registered.
        if (ProgrammerState is not { } programmerState) return;
        RalbenorMode? currentMode = ModeService?.CurrentMode;
        ProgrammerEntryOrigin origin = currentMode == RalbenorMode.Artnet
            ? ProgrammerEntryOrigin.ReceivedArtNet
            : ProgrammerEntryOrigin.Browser;
        programmerState.UpdateValue(new ChannelTarget(Id), value, origin);
    }

    public void MoveValue(double difference)
    {
        // Only raises ValueMoveEvent; the handler decides how to apply the difference.
        ValueMoveEvent?.Invoke(this, difference);
    }

    /// <summary>Locked flag.</summary>
    public bool IsLocked
    {
        // The lock is checked only by SetFaderValueByUserAction; direct UserValue writes still
        // land.
        get => _cachedState.IsLocked;
        set
        {
            if (_cachedState.IsLocked != value)
            {
                _cachedState = _cachedState with { IsLocked = value };
                this.RaisePropertyChanged();
                FlushToConfigStore(FaderFields.IsLocked);
            }
        }
    }

    /// <summary>Whether a live source currently overrides this fader.</summary>
    public bool IsLiveOverride
    {
        get
        {
            // Without a store or a mode service nothing can override, so the result is false.
            if (ConfigStore is not { } store || ModeService is not { } modeService)
                return false;
            // Regular faders are checked by the snapshot's Id and virtual dimmers by their fixture
            // Id, both against current and committed config.
            if (VirtualDimmerFixtureId is not { } dimmerFixtureId)
                return LiveOverride.IsFaderSwitch(modeService.CurrentMode, store.Current, store.Committed, _cachedState.Id);
            return LiveOverride.IsVirtualDimmer(modeService.CurrentMode, store.Current, store.Committed, dimmerFixtureId);
        }
    }

    /// <summary>Inverted flag.</summary>
    public bool Inverted
    {
        get => _cachedState.Inverted;
        set
        {
            if (_cachedState.Inverted != value)
            {
                _cachedState = _cachedState with { Inverted = value };
                this.RaisePropertyChanged();
                FlushToConfigStore(FaderFields.Inverted);
            }
        }
    }

    /// <summary>Per-channel minimum bound.</summary>
    public double Minimum
    {
        get => _cachedState.Minimum;
        set
        {
            if (!_cachedState.Minimum.Equals(value))
            {
                _cachedState = _cachedState with { Minimum = value };
                this.RaisePropertyChanged();
                // Minimum, Maximum, UpperBound and LowerBound all flush under the Range group.
                FlushToConfigStore(FaderFields.Range);
            }
        }
    }

    public double Maximum
    {
        get => _cachedState.Maximum;
        set
        {
            if (!_cachedState.Maximum.Equals(value))
            {
                _cachedState = _cachedState with { Maximum = value };
                this.RaisePropertyChanged();
                FlushToConfigStore(FaderFields.Range);
            }
        }
    }

    private bool _showPercent = false;
    public bool ShowPercent
    {
        get => _showPercent;
        set
        {
            if (!_showPercent.Equals(value))
            {
                this.RaiseAndSetIfChanged(ref _showPercent, value);
                this.RaisePropertyChanged(nameof(DisplayText));
            }
        }
    }

    /// <summary>Range upper bound (0..255).</summary>
    public byte UpperBound
    {
        get => _cachedState.UpperBound;
        set
        {
            // Unlike Minimum and Maximum, the byte bounds raise no property change; only the store
            // learns of the edit.
            if (_cachedState.UpperBound != value)
            {
                _cachedState = _cachedState with { UpperBound = value };
                FlushToConfigStore(FaderFields.Range);
            }
        }
    }

    /// <summary>Range lower bound (0..255): same semantics as <see cref="UpperBound"/>.</summary>
    public byte LowerBound
    {
        get => _cachedState.LowerBound;
        set
        {
            if (_cachedState.LowerBound != value)
            {
                _cachedState = _cachedState with { LowerBound = value };
                FlushToConfigStore(FaderFields.Range);
            }
        }
    }

    private DmxChannelConfigViewModel? _settings;
    public DmxChannelConfigViewModel? Settings
    {
        get
        {
            // Built on first read from the structure when both structure and localization exist;
            // it stays null otherwise and is retried on the next read.
            if (_settings is null && _structure is not null && Localization is not null)
                _settings = RalbenorDataConverter.ConvertToDmxChannelConfigViewModel(_structure.Settings, Localization);
            return _settings;
        }
        set
        {
            if (!ReferenceEquals(_settings, value))
            {
                _settings = value;
                // DisplayText depends on the settings' mappings and named values, so it is
                // re-raised too.
                this.RaisePropertyChanged();
                this.RaisePropertyChanged(nameof(DisplayText));
            }
        }
    }

    private IDmxValueCalculator? _dmxValueCalculator;
    public IDmxValueCalculator DmxValueCalculator
    {
        // Defaults to ValueWithoutChangeToDmx over this fader; assigning null restores that
        // default on the next read.
        get => _dmxValueCalculator ??= new ValueWithoutChangeToDmx(this);
        set => _dmxValueCalculator = value;
    }

    public Band Band => (Band)BandIndex;

    public int BandIndex
    {
        get => _cachedState.SoundBandIndex;
        set
        {
            if (_cachedState.SoundBandIndex != value)
            {
                _cachedState = _cachedState with { SoundBandIndex = value };
                this.RaisePropertyChanged();
                // Each sound setter dispatches the full four-field binding, not only the changed
                // field.
                DispatchAudioBinding();
            }
        }
    }

    public int SoundLevel
    {
        get => _cachedState.SoundLevel;
        set
        {
            if (_cachedState.SoundLevel != value)
            {
                // Only enabling audio, a level above 0, is checked against live blocking; setting
                // 0 is always allowed.
                if (value > 0 && MapBlockedBy(LiveAutomationKind.Audio).IsBlocked)
                {
                    // The refused value is not stored; the notification makes a bound control read
                    // the old level back and snap to it.
                    this.RaisePropertyChanged(nameof(SoundLevel));
                    return;
                }
                _cachedState = _cachedState with { SoundLevel = value };
                this.RaisePropertyChanged();
                DispatchAudioBinding();
            }
        }
    }

    public int SoundAttack
    {
        get => _cachedState.SoundAttack;
        set
        {
            if (_cachedState.SoundAttack != value)
            {
                _cachedState = _cachedState with { SoundAttack = value };
                this.RaisePropertyChanged();
                DispatchAudioBinding();
            }
        }
    }

    public int SoundRelease
    {
        get => _cachedState.SoundRelease;
        set
        {
            if (_cachedState.SoundRelease != value)
            {
                _cachedState = _cachedState with { SoundRelease = value };
                this.RaisePropertyChanged();
                DispatchAudioBinding();
            }
        }
    }

    /// <summary>Applies the sound automation fields of the given state.</summary>
    public void SetSoundAutomation(FaderState state)
    {
        // Applies the four fields without dispatching anything, so the store is not written; only
        // changed fields notify.
        FaderState old = _cachedState;
        _cachedState = _cachedState with
        {
            SoundLevel = state.SoundLevel,
            SoundAttack = state.SoundAttack,
            SoundRelease = state.SoundRelease,
            SoundBandIndex = state.SoundBandIndex,
        };
        if (old.SoundLevel != state.SoundLevel) this.RaisePropertyChanged(nameof(SoundLevel));
        if (old.SoundAttack != state.SoundAttack) this.RaisePropertyChanged(nameof(SoundAttack));
        if (old.SoundRelease != state.SoundRelease) this.RaisePropertyChanged(nameof(SoundRelease));
        if (old.SoundBandIndex != state.SoundBandIndex) this.RaisePropertyChanged(nameof(BandIndex));
    }

    /// <summary>
    /// Takes the event's type, id and channel as the MIDI binding, written to the store once.
    /// </summary>
    public void SetAutomation(MidiEventRalbenor midiEvent)
    {
        // The snapshot is replaced before the comparison, so when nothing changed it holds equal
        // values and the method returns without notifying or flushing.
        FaderState old = _cachedState;
        _cachedState = _cachedState with
        {
            MidiEventType = midiEvent.Type,
            MidiEventId = midiEvent.Id,
            MidiEventChannel = midiEvent.Channel,
        };
        if (old.MidiEventType == _cachedState.MidiEventType && old.MidiEventId == _cachedState.MidiEventId
            && old.MidiEventChannel == _cachedState.MidiEventChannel)
            return;
        // All three notify together, and one flush under the Midi group carries the binding.
        this.RaisePropertyChanged(nameof(MidiEventType));
        this.RaisePropertyChanged(nameof(MidiEventId));
        this.RaisePropertyChanged(nameof(MidiEventChannel));
        FlushToConfigStore(FaderFields.Midi);
        NotifyEffectiveBindingsChanged();
    }

    public ushort VstId
    {
        get => _cachedState.VstId;
        set
        {
            if (_cachedState.VstId != value)
            {
                _cachedState = _cachedState with { VstId = value };
                this.RaisePropertyChanged();
                // VST edits flush under the Midi field group; effective bindings are not re-raised
                // here.
                FlushToConfigStore(FaderFields.Midi);
            }
        }
    }

    /// <summary>
    /// A shared empty instance is used when no store is wired, so the effective properties still
    /// resolve.
    /// </summary>
    private static readonly LiveAutomationLayer EmptyLiveLayer = new();

    /// <summary>Live automation layer from the stateful core (empty when no store is wired).</summary>
    private LiveAutomationLayer LiveLayer => ConfigStore?.Current.LiveAutomation ?? EmptyLiveLayer;

    /// <summary>
    /// MIDI automation after the automation merge: the committed
    /// binding unless a live source owns MIDI right now.
    /// </summary>
    public MidiMappingData EffectiveMidi => EffectiveFaderBinding.EffectiveMidi(_cachedState, LiveLayer);

    /// <summary>VST automation after the merge.</summary>
    public ushort EffectiveVstId => EffectiveFaderBinding.EffectiveVstId(_cachedState, LiveLayer);

    /// <summary>Audio sound level after the merge; 0 when there is no audio binding.</summary>
    public int EffectiveSoundLevel =>
        EffectiveFaderBinding.EffectiveAudio(_cachedState, LiveLayer) is { } audio ? audio.SoundLevel : 0;

    /// <summary>
    /// Re-reads the effective binding display (MIDI, VST and audio)
    /// after a live layer change.
    /// </summary>
    public void NotifyEffectiveBindingsChanged()
    {
        // These are computed from the snapshot and the live layer, so no setter raises them;
        // callers invoke this after a live layer change.
        this.RaisePropertyChanged(nameof(EffectiveMidi));
        this.RaisePropertyChanged(nameof(EffectiveVstId));
        this.RaisePropertyChanged(nameof(EffectiveSoundLevel));
    }

    /// <summary>
    /// Whether this channel's stateful automation would be masked by the live
    /// layer -- and by what.
    /// </summary>
    public MapBlock MapBlockedBy(LiveAutomationKind adding)
    {
        // Without a store nothing can block, so the result is MapBlock.None.
        if (ConfigStore is not { } store)
            return MapBlock.None;
        // ProgrammerState may be null and is passed as it is.
        return MapBlock.For(store.Current, ProgrammerState, Id, adding);
    }

    /// <summary>Human-readable reason when <see cref="MapBlockedBy"/> is not clear.</summary>
    public string? MapBlockedReason(LiveAutomationKind adding) =>
        MapBlockedBy(adding).Describe(Localized, null);

    private string Localized(string key)
    {
        // Falls back to the key itself when localization is missing or yields null.
        return Localization?.FindLocalizedStringOrReturnTheKey(key) ?? key;
    }

    public MidiEventType MidiEventType
    {
        get => _cachedState.MidiEventType;
        set
        {
            if (_cachedState.MidiEventType != value)
            {
                _cachedState = _cachedState with { MidiEventType = value };
                this.RaisePropertyChanged();
                // Each MIDI field setter flushes on its own, so setting all three one by one sends
                // three flushes where SetAutomation sends one.
                FlushToConfigStore(FaderFields.Midi);
            }
        }
    }

    public byte MidiEventId
    {
        get => _cachedState.MidiEventId;
        set
        {
            if (_cachedState.MidiEventId != value)
            {
                _cachedState = _cachedState with { MidiEventId = value };
                this.RaisePropertyChanged();
                FlushToConfigStore(FaderFields.Midi);
            }
        }
    }

    public byte MidiEventChannel
    {
        get => _cachedState.MidiEventChannel;
        set
        {
            if (_cachedState.MidiEventChannel != value)
            {
                _cachedState = _cachedState with { MidiEventChannel = value };
                this.RaisePropertyChanged();
                FlushToConfigStore(FaderFields.Midi);
            }
        }
    }

    private bool _midiLearn = false;
    public bool MidiLearn
    {
        get => _midiLearn;
        set
        {
            if (!_midiLearn.Equals(value))
            {
                this.RaiseAndSetIfChanged(ref _midiLearn, value);
                // In learn mode FormatDisplayText shows the binding name instead of the value, so
                // the label must be recomputed.
                this.RaisePropertyChanged(nameof(DisplayText));
            }
        }
    }

    public bool HasMidiAutomation() => MidiEventType != MidiEventType.None;

    /// <summary>
    /// As a MIDI control, the selection is the fader's shown selection.
    /// </summary>
    bool IMidiControl.IsSelected { get => IsSelected; set => IsSelected = value; }

    /// <summary>
    /// In learn mode a selected fader takes the event as its binding; otherwise an event matching
    /// the binding moves the fader.
    /// </summary>
    public void OnMidiEvent(MidiEventRalbenor e)
    {
        // Learning needs both learn mode and selection; the three setters each flush, then the
        // effective binding display is refreshed.
        if (MidiLearn && IsSelected)
        {
            MidiEventId = e.Id;
            MidiEventChannel = e.Channel;
            MidiEventType = e.Type;
            UpdateAutomationInfo();
        }
        else if (MidiEventType != MidiEventType.None && MidiEventId == e.Id && MidiEventType == e.Type && MidiEventChannel == e.Channel)
        {
            // A match needs a bound type plus equal id, type and channel; the event value then
            // goes through SetFaderValueByUserAction, so the lock and the programmer overlay
            // apply.
            OnMidiEvent(e.Value);
        }
    }

    /// <summary>
    /// A MIDI value (0..127) moves the fader over its whole range (0..255), as a hand would.
    /// </summary>
    public void OnMidiEvent(byte midiValue)
    {
        // The MIDI value is capped at MidiMaxValue and scaled to MaxDmxValue, so the maximum MIDI
        // value lands at the top of the DMX range and 0 stays 0; the result is normalized again
        // downstream.
        SetFaderValueByUserAction(Math.Round(Math.Min(midiValue, MidiUtils.MidiMaxValue) * AppConstraints.MaxDmxValue / MidiUtils.MidiMaxValue));
    }

    /// <summary>
    /// The binding shown on the fader follows its MIDI fields.
    /// </summary>
    public void UpdateAutomationInfo() => NotifyEffectiveBindingsChanged();

    public void RemoveAutomation()
    {
        // Clears MIDI, VST and the audio level while attack, release and band stay; only fields
        // that held a value notify.
        FaderState old = _cachedState;
        _cachedState = _cachedState with
        {
            SoundLevel       = 0,
            VstId            = 0,
            MidiEventType    = MidiEventType.None,
            MidiEventChannel = 0,
            MidiEventId      = 0,
        };
        if (old.SoundLevel       != 0)                  this.RaisePropertyChanged(nameof(SoundLevel));
        if (old.VstId            != 0)                  this.RaisePropertyChanged(nameof(VstId));
        if (old.MidiEventType    != MidiEventType.None)  this.RaisePropertyChanged(nameof(MidiEventType));
        if (old.MidiEventChannel != 0)                  this.RaisePropertyChanged(nameof(MidiEventChannel));
        if (old.MidiEventId      != 0)                  this.RaisePropertyChanged(nameof(MidiEventId));
        if (!ReferenceEquals(old, _cachedState))
            FlushToConfigStore(FaderFields.Midi | FaderFields.Audio | FaderFields.Vst);
    }

    /// <summary>
    /// The source generator turns these fields into notifying properties.
    /// </summary>
    [Reactive]
    private bool _isHighlighted;

    [Reactive]
    private bool _wasSelected;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // The setter is private; selection changes arrive through ISelectionDisplay.ShowSelected
        // or IMidiControl.IsSelected.
        private set
        {
            if (!_isSelected.Equals(value))
            {
                this.RaiseAndSetIfChanged(ref _isSelected, value);
            }
        }
    }

    private double _transparency = 1.0;
    public double Transparency
    {
        get => _transparency;
        set
        {
            if (!_transparency.Equals(value))
                this.RaiseAndSetIfChanged(ref _transparency, value);
        }
    }

    void ISelectionDisplay.ShowSelected(bool selected) => IsSelected = selected;

    public void Click(FaderClick click)
    {
        OnClick?.Invoke(this, click);
    }

    private Lazy<ICommand>? _doubleClickCommand;

    /// <summary>
    /// Created on first read when no constructor prepared it, so LED-mapped faders get the command
    /// too.
    /// </summary>
    public ICommand DoubleClickCommand => (_doubleClickCommand ??= new Lazy<ICommand>(CreateDoubleClickCommand)).Value;

    private ICommand CreateDoubleClickCommand()
    {
        // The command only raises OnDoubleClick; the handler does the work.
        return ReactiveCommand.Create(() =>
        {
            OnDoubleClick?.Invoke(this);
        });
    }

    public double NormalizeValue(double value)
    {
        // Clamped to 0..255, then rounded with Math.Round's default to-even rule, so 12.5 becomes
        // 12 and 13.5 becomes 14.
        return value = Math.Round(Math.Clamp(value, 0, 255));
    }

    /// <summary>Home/center value for this channel for Reset button, used by the UI command.</summary>
    public byte GetHomeValue() =>
        HomePosition.ForMetadata(Settings?.ChannelType ?? ChannelType.Unknown, Settings?.Metadata?.DefaultValue);

    /// <summary>Resets the value.</summary>
    public void ResetValue()
    {
        // The level goes to 0 first, dispatching the audio binding when it changed. The value then
        // goes to the home position through UserValue: outside a drag, when different, it flushes
        // and clears the programmer target; during a drag it is only staged.
        SoundLevel = 0;
        UserValue = GetHomeValue();
    }

    public string FormatDisplayText(double value)
    {
        // Learn mode shows the effective MIDI binding name whatever the value is.
        if (MidiLearn)
        {
            // effective so the masked-vs-unmasked state renders with its suffix
            return MidiUtils.GetMidiControlName(EffectiveMidi, true);
        }

        // The shared cache formats both the percent and the mapped texts.
        var cache = FaderMappedValuesCache.Instance;

        // A named value from the structure's settings wins over percent and mappings; the value is
        // clamped to 0..255 and truncated for the lookup.
        if (FaderValueText.NameAt(_structure?.Settings, (byte)Math.Clamp(value, 0, 255)) is { } namedValue)
            return namedValue;

        // Percent display comes before the mapping lookup.
        if (ShowPercent)
            return cache.GetPercentValue(value);

        DmxValueMappingViewModel? mapping = null;
        if (Settings != null)
        {
            // The first mapping whose closed range contains the value wins, in list order.
            foreach (var m in Settings.Mappings)
            {
                if (m.Minimum <= value && m.Maximum >= value)
                {
                    mapping = m;
                    break;
                }
            }
        }

        // Zero-width mappings fall through to the raw value, which avoids dividing by zero.
        if (mapping != null && Math.Abs(mapping.Maximum - mapping.Minimum) > double.Epsilon)
        {
            // The offset into the mapping is scaled by Maximum over its width; for a mapping of
            // 100..200 and a value of 150, 200 / 100 * 50 gives 100.
            double interpolated = mapping.Maximum / (mapping.Maximum - mapping.Minimum) * (value - mapping.Minimum);
            return cache.GetMappedValue(interpolated);
        }

        // With no usable mapping the raw value is formatted.
        return cache.GetMappedValue(value);
    }
}
}
