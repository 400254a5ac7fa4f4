/*
 * Connects a two-handle percentage range control to the faders of the selected fixtures. The
 * constructors pick a fader selector and a display name, build the commands and start the MIDI
 * zone bindings. ChangeFaders or ChangeFadersClassified then build a mover, and ApplyMover
 * installs it, resets the range and reads the faders' current span back. Edits from the
 * properties, input wrappers, zones and presets all go through SetPercentRange, which raises
 * change notices and asks the mover to move the faders. Fader changes come back through a
 * throttled subject that re-reads the span, and the shared _applying flag keeps each direction
 * from echoing into the other.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Windows.Input;
using CommunityToolkit.Diagnostics;
using RALBENOR.ViewModels.Show;
using RALBENOR.Avalonia.Utils.Faders;
using RALBENOR.Avalonia.Views.Controls;
using RALBENOR.Data;
using RALBENOR.Data.FaderClassificators;
using RALBENOR.Data.FaderSelectors;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Faders;
using RALBENOR.Utils;
using RALBENOR.Utils.Analytics;
using RALBENOR.Utils.Faders;
using RALBENOR.Utils.Faders.MoveFaders;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using RALBENOR.DependencyInjection;
using RalvoVo.Contracts;
using RalvoVo.Contracts.Analytics;
using RALBENOR.Views.MidiControlEditor;

namespace RALBENOR.ViewModels.Controls.FaderAttributes;

/// <summary>
/// Control for range faders
/// </summary>
/// <seealso cref="RALBENOR.ViewModels.Controls.FaderAttributes.IFaderRangeAttributeViewModel" />
public class FaderRangeAttributeViewModel
    : RalbenorBaseViewModel, IFaderRangeAttributeViewModel
{
    #region Init

    /// <summary>
    /// Builds its own selector from the channel type, and uses the channel type's name as the
    /// fallback display name.
    /// </summary>
    public FaderRangeAttributeViewModel(ViewModelServices services, ChannelType channelType)
        : base(services)
    {
        _channelType = channelType;

        IFaderSelectorFabric fabric = new FaderSelectorFabric(new FaderClassificatorFabric());
        _faderSelector = fabric.GetFaderByChannelTypeSelector(channelType);

        // Color channels get no resource key, so their Name is just the channel type's name; any
        // other type, such as Pan, looks up "PanAttribute" first.
        string resource = channelType.IsColorChannel() ? string.Empty : channelType + "Attribute";

        Init(resource, channelType);
    }

    /// <summary>
    /// Takes a caller-built selector; a null resource name is treated as empty, so Name then ends
    /// up as an empty string.
    /// </summary>
    public FaderRangeAttributeViewModel(ViewModelServices services, IFaderSelector faderSelector, string resourceNameForName, ChannelType channelType = ChannelType.None)
        : base(services)
    {
        Guard.IsNotNull(faderSelector);

        _channelType = channelType;
        _faderSelector = faderSelector;

        Init(resourceNameForName ?? string.Empty);
    }

    #nullable disable
    /// <summary>
    /// Passes an empty fallback, so a resource key that is not found becomes the Name itself.
    /// </summary>
    [MemberNotNull(nameof(ResetCommand))]
    [MemberNotNull(nameof(SetLowAndHiFromFadersCommand))]
    [MemberNotNull(nameof(Name))]
    [MemberNotNull(nameof(Converter))]
    [MemberNotNull(nameof(_fixtures))]
    [MemberNotNull(nameof(SetPercent0Command))]
    [MemberNotNull(nameof(SetPercent25Command))]
    [MemberNotNull(nameof(SetPercent50Command))]
    [MemberNotNull(nameof(SetPercent75Command))]
    [MemberNotNull(nameof(SetPercent100Command))]
    private void Init(string resourceForName) => Init(resourceForName, string.Empty);

    /// <summary>
    /// Uses the channel type's name as the fallback when the resource key has no localized entry.
    /// </summary>
    [MemberNotNull(nameof(ResetCommand))]
    [MemberNotNull(nameof(SetLowAndHiFromFadersCommand))]
    [MemberNotNull(nameof(Name))]
    [MemberNotNull(nameof(Converter))]
    [MemberNotNull(nameof(_fixtures))]
    [MemberNotNull(nameof(SetPercent0Command))]
    [MemberNotNull(nameof(SetPercent25Command))]
    [MemberNotNull(nameof(SetPercent50Command))]
    [MemberNotNull(nameof(SetPercent75Command))]
    [MemberNotNull(nameof(SetPercent100Command))]
    private void Init(string resourceForName, ChannelType channelType)
    {
        string translationValue = channelType.ToString();

        Init(resourceForName, translationValue);
    }

    /// <summary>
    /// Shared initialisation for all constructors; it must run before any fader is bound, because
    /// the commands and the debounce pipeline it creates are used by ApplyMover.
    /// </summary>
    [MemberNotNull(nameof(ResetCommand))]
    [MemberNotNull(nameof(SetLowAndHiFromFadersCommand))]
    [MemberNotNull(nameof(Name))]
    [MemberNotNull(nameof(Converter))]
    [MemberNotNull(nameof(_fixtures))]
    [MemberNotNull(nameof(SetPercent0Command))]
    [MemberNotNull(nameof(SetPercent25Command))]
    [MemberNotNull(nameof(SetPercent50Command))]
    [MemberNotNull(nameof(SetPercent75Command))]
    [MemberNotNull(nameof(SetPercent100Command))]
    private void Init(string resourceForName, string translationValue)
    {
        _fixtures = [];

        Converter = new FaderValueConverter();
        // The default limits are 0..100; ApplyMover resets them and ApplyColorPresetRange may
        // raise the minimum.
        PercentMin = 0;
        PercentMax = 100;
        SetLowAndHiFromFadersCommand = BuildReactiveCommand(SetLowAndHiFromFaders);
        ResetCommand = BuildReactiveCommand(OnReset);
        SetPercent0Command = BuildReactiveCommand(OnSetPercent0);
        SetPercent25Command = BuildReactiveCommand(OnSetPercent25);
        SetPercent50Command = BuildReactiveCommand(OnSetPercent50);
        SetPercent75Command = BuildReactiveCommand(OnSetPercent75);
        SetPercent100Command = BuildReactiveCommand(OnSetPercent100);

        if (!string.IsNullOrEmpty(resourceForName))
        {
            string localized = FindLocalizedStringOrReturnTheKey(resourceForName);
            // A lookup that returns its own key means no translation was found. For example,
            // "PanAttribute" with no entry gives Name "Pan" when a fallback exists, and
            // "PanAttribute" otherwise.
            Name = localized == resourceForName && !string.IsNullOrEmpty(translationValue) ? translationValue : localized;
        }
        else
        {
            Name = translationValue;
        }

        _fixtures = [];
        InitUserFaderBinders(); // initialize as early as possible
        // Runs after Name is set, because the hover binding is given the current Name.
        InitHoverBinding();
        InitContextMenu();
    }
    #nullable restore

    private void InitUserFaderBinders()
    {
        // Throttle forwards only the last signal after a quiet period, so a burst of fader moves
        // produces a single re-read of the range, run on the UI thread once the faders settle.
        _debounceSubject
            .Throttle(AppConstraints.UserInteractionThrottle, Services.Schedulers.Time)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => CommandExecutor.ExecuteCommand(SetLowAndHiFromFadersCommand))
            .DisposeWith(Disposables);
    }

    private double ClampPercent(double percent)
        => Math.Clamp(percent, PercentMin, PercentMax);

    #endregion

    #region Properties

    private string _name = null!;
    private readonly ChannelType _channelType;
    private IFaderValueConverter _converter = null!;
    private double _percentLow;
    private double _percentHi;
    private double _percentMin;
    private double _percentMax;
    private IFaderMover? _mover;
    /// <summary>
    /// Fixtures of the last installed mover; ApplyColorPresetRange searches these for the color
    /// preset fader.
    /// </summary>
    private IEnumerable<FixturePresenter> _fixtures;
    private FaderMoveMode _moveMode;
    private ICommand _setLowAndHiFromFadersCommand = null!;
    private ICommand _resetCommand = null!;

    /// <summary>
    /// name label
    /// </summary>
    public string Name
    {
        get => _name;
        private set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    /// <summary>
    /// channel type for virtual dimmers
    /// </summary>
    public ChannelType ChannelType => _channelType;

    public bool IsDimmer => ChannelType == ChannelType.Dimmer;

    #region Preset commands

    public ICommand SetPercent0Command { get; private set; }
    public ICommand SetPercent25Command { get; private set; }
    public ICommand SetPercent50Command { get; private set; }
    public ICommand SetPercent75Command { get; private set; }
    public ICommand SetPercent100Command { get; private set; }

    private void OnSetPercent0()
        => ApplyPercentPreset(0);

    private void OnSetPercent25()
        => ApplyPercentPreset(25);

    private void OnSetPercent50()
        => ApplyPercentPreset(50);

    private void OnSetPercent75()
        => ApplyPercentPreset(75);

    private void OnSetPercent100()
        => ApplyPercentPreset(100);

    private void ApplyPercentPreset(double percent)
    {
        // Sets both handles to the same point; the value is passed on as given, with no clamping
        // to PercentMin or PercentMax.
        SetPercentRange(percent, percent);
        TrackSelections("set_percent", percent);
    }
    #endregion

    #region Hover menu state

    #nullable disable
    private bool _isAvailable;
    #nullable restore

    /// <summary>
    /// Availability determine if the attribute should be
    /// visible in UI at all.
    /// It could be in wrong state for a few reasons as well
    /// as it could depend no selection
    /// </summary>
    public bool IsAvailable
    {
        get => _isAvailable;
        set => this.RaiseAndSetIfChanged(ref _isAvailable, value);
    }
    #endregion

    /// <summary>
    /// MIDI Learn zone state for Low
    /// </summary>
    public MidiZoneState MidiLow { get; } = new();

    /// <summary>
    /// MIDI Learn zone state for Medium (single-point mode)
    /// </summary>
    public MidiZoneState MidiMedium { get; } = new();

    /// <summary>
    /// MIDI Learn zone state for Hi
    /// </summary>
    public MidiZoneState MidiHi { get; } = new();

    /// <summary>
    /// Returns the first fader, across all fixtures, whose settings carry the given channel type,
    /// or null when there is none.
    /// </summary>
    private IFaderViewModel? FindFaderOfChannelType(ChannelType channelType)
    {
        return _fixtures
            .SelectMany(x => x.Faders)
            .FirstOrDefault(x => x.Settings?.ChannelType == channelType);
    }

    private IFaderValueConverter Converter
    {
        get => _converter;
        set => _converter = value;
    }

    private readonly IFaderSelector _faderSelector;

    /// <summary>
    /// Gets the fader selector.
    /// </summary>
    /// <value>
    /// The fader selector.
    /// </value>
    private IFaderSelector FaderSelector
    {
        get { return _faderSelector; }
    }

    /// <summary>
    /// percentage low value
    /// </summary>
    public double PercentLow
    {
        get => _percentLow;
        // Each single-handle setter keeps the other handle, so both notices and the fader move are
        // handled in SetPercentRange.
        set => SetPercentRange(value, _percentHi);
    }

    /// <summary>
    /// percentage high value
    /// </summary>
    public double PercentHi
    {
        get => _percentHi;
        set => SetPercentRange(_percentLow, value);
    }

    /// <summary>
    /// percentage range
    /// </summary>
    public SliderRange PercentRange
    {
        get => new(_percentLow, _percentHi);
        set => SetPercentRange(value.Lower, value.Upper);
    }

    /// <summary>
    /// numeric input wrappers (validate)
    /// </summary>
    public double PercentLowInput
    {
        get => _percentLow;
        set
        {
            // When the handles coincide (a single point), typing a new low moves both handles. For
            // example, 40/40 with input 60 gives 60/60, while 20/40 with input 60 gives 60/40.
            var isSame = _percentLow.Equals4DigitPrecision(_percentHi);
            SetPercentRange(value, isSame ? value : _percentHi);
        }
    }

    /// <summary>
    /// numeric input wrappers (validate)
    /// </summary>
    public double PercentHiInput
    {
        get => _percentHi;
        set
        {
            // Same rule as the low input: a coincident pair moves together, otherwise only the
            // high handle changes.
            var isSame = _percentLow.Equals4DigitPrecision(_percentHi);
            SetPercentRange(isSame ? value : _percentLow, value);
        }
    }

    /// <summary>
    /// set percentage min max
    /// </summary>
    public void SetPercentRange(double low, double hi)
    {
        // Changes are judged at four-digit precision, so tiny float differences neither raise
        // notices nor move the faders.
        var lowChanged = !low.Equals4DigitPrecision(_percentLow);
        var hiChanged = !hi.Equals4DigitPrecision(_percentHi);

        if (!lowChanged && !hiChanged)
            return;

        // Values are stored as given; clamping is left to callers such as SetPercentFromZone and
        // SetLowAndHiFromFaders.
        _percentLow = low;
        _percentHi = hi;

        if (lowChanged)
        {
            this.RaisePropertyChanged(nameof(PercentLow));
            this.RaisePropertyChanged(nameof(PercentLowInput));
        }

        if (hiChanged)
        {
            this.RaisePropertyChanged(nameof(PercentHi));
            this.RaisePropertyChanged(nameof(PercentHiInput));
        }

        // PercentRange is derived from both fields, so it is announced whenever either side
        // changes.
        this.RaisePropertyChanged(nameof(PercentRange));

        // Pushes the newly stored PercentLow and PercentHi through the mover, unless a fader
        // read-back or reset has suppressed it.
        ApplyToFaders((0, 0));
    }

    /// <summary>
    /// Sets percentage via single point
    /// </summary>
    /// <param name="percent">percentage value</param>
    /// <param name="zone">zone that is set</param>
    public void SetPercentFromZone(double percent, RangeZone zone)
    {
        // For example, a value of 120 with limits 0..100 becomes 100 before it is applied.
        var val = Math.Clamp(percent, PercentMin, PercentMax);

        // medium zone or single handler, both low and high to same value
        if (zone == RangeZone.Medium || GetHandlers().Count == 1)
        {
            // With one handler there is no spread to keep, so both handles take the same value.
            SetPercentRange(val, val);
            return;
        }

        switch (zone)
        {
            case RangeZone.Low: SetPercentRange(val, _percentHi); break;
            // Any zone other than Low or Medium sets the high handle.
            default: SetPercentRange(_percentLow, val); break;
        }
    }

    /// <summary>
    /// Limits for numeric input wrappers
    /// </summary>
    public double PercentMin
    {
        // Changes to the limits raise no property notices.
        get => _percentMin;
        private set => _percentMin = value;
    }

    /// <summary>
    /// Limits for numeric input wrappers
    /// </summary>
    public double PercentMax
    {
        get => _percentMax;
        private set => _percentMax = value;
    }

    /// <summary>
    /// Gets the fader mover.
    /// </summary>
    /// <value>
    /// The fader mover.
    /// </value>
    public IFaderMover? Mover
    {
        get => _mover;
        private set => _mover = value;
    }

    public void ChangeFaders(IEnumerable<FixturePresenter> fixtures, FaderMoveMode moveMode)
    {
        // Materialises the input once so that it can be enumerated again; null fixtures become an
        // empty list.
        var fixturesList = fixtures as IReadOnlyList<FixturePresenter> ?? fixtures?.ToList() ?? [];

        var valueHandlerFabric = new FaderUserValueHandlerFabric();
        // A mover is built only when the selector finds at least one matching fader; an
        // unsupported mode throws only in that case.
        IFaderMover? mover = FaderSelector.Select(fixturesList.SelectMany(x => x.Faders)).Any()
            ? moveMode switch
              {
                  FaderMoveMode.Proportional
                      => new ProportionalSpreadBetweenFaders(fixturesList, FaderSelector, new FaderValueConverter(), valueHandlerFabric),
                  FaderMoveMode.Linear
                      => new SpreadBetweenFixturesLinear(fixturesList, new FaderValueConverter(), FaderSelector, valueHandlerFabric),
                  _ => throw new NotSupportedException(moveMode.ToString()),
              }
            : null;

        ApplyMover(mover, fixturesList, moveMode, "AttributeManager.ChangeFaders.End");
    }

    /// <summary>
    /// Resolves the attribute's faders via a pre-built slice list and
    /// constructs a move command directly. Bypasses the
    /// <see cref="IFaderSelector"/> dispatch - used by the unified
    /// single-control / multi-select attribute path.
    /// </summary>
    public void ChangeFadersClassified(
        IReadOnlyList<FaderSlice> slices,
        IReadOnlyList<FixturePresenter> allFixtures,
        FaderMoveMode moveMode)
    {
        var valueHandlerFabric = new FaderUserValueHandlerFabric();
        // Works from pre-sliced faders, so an empty slice list means there is nothing to control.
        IFaderMover? mover = slices.Count == 0
            ? null
            : moveMode switch
            {
                FaderMoveMode.Proportional
                    => new ProportionalSpreadBetweenFaders(slices, new FaderValueConverter(), valueHandlerFabric),
                FaderMoveMode.Linear
                    => new SpreadBetweenFixturesLinear(slices, new FaderValueConverter(), valueHandlerFabric),
                _ => throw new NotSupportedException(moveMode.ToString()),
            };

        ApplyMover(mover, allFixtures, moveMode, "AttributeManager.ChangeFadersClassified.End");
    }

    /// <summary>
    /// Common tail: detach the previous handler subscriptions, install the
    /// new mover (or clear it when <paramref name="mover"/> is null),
    /// apply range clamps, and re-sync the UI from the bound faders. Also
    /// leaves an analytics breadcrumb so we can tell from the error reports which
    /// installer ran on which attribute.
    /// </summary>
    private void ApplyMover(IFaderMover? mover, IReadOnlyList<FixturePresenter> fixtures, FaderMoveMode moveMode, string breadcrumbCategory)
    {
        // With nothing to control, the attribute is hidden and the old fader subscriptions are
        // dropped, but the current percent values are left unchanged.
        if (mover is null)
        {
            IsAvailable = false;
            _handlerDisposables.Dispose();
            _handlerDisposables = new CompositeDisposable();
            Mover = null;
            _moveMode = moveMode;
            _fixtures = fixtures;
            return;
        }

        Mover = mover;
        // The move's batch holds back the faders' UserValue notices; their thumbs follow once it is sent.
        mover.OnBatchCompleted = () =>
        {
            foreach (var fader in mover.Handlers.SelectMany(h => h.Faders).OfType<IReactiveObject>())
                fader.RaisePropertyChanged(nameof(IFaderViewModel.UserValue));
        };
        // Clearing the flag lets Reset zero the range without writing it to the newly bound
        // faders.
        _applying = false;
        try
        {
            PercentMin = 0;
            PercentMax = 100;
            // Sets both handles to PercentMin, which is 0 at this point.
            Reset();
        }
        finally
        {
            _applying = true;
        }

        // Old subscriptions belong to the previous mover's faders, so they are disposed before the
        // new ones are made.
        _handlerDisposables.Dispose();
        _handlerDisposables = new CompositeDisposable();
        _moveMode = moveMode;
        _fixtures = fixtures;
        var handlers = GetHandlers();

        IsAvailable = handlers.Any();

        if (IsDimmer && IsAvailable)
        {
            // All on an empty fixture list is true, so the virtual dimmer name would be chosen in
            // that case.
            Name = FindLocalizedStringOrReturnTheKey(fixtures.All(x => x.Record.HasVirtualDimmer) ? "AttributeVirtualDimmerName" : "AttributeDimmerName");
        }

        SubscribeUserValue(handlers);
        // Reads the faders' actual span into the handles; the flag handling inside it stops that
        // value from being written back.
        SetLowAndHiFromFaders();

        // _fixtures must be assigned before this step, because the preset lookup searches it.
        if (ChannelType == ChannelType.ColorPreset)
        {
            try
            {
                _applying = false;
                ApplyColorPresetRange();
            }
            finally
            {
                _applying = true;
            }
        }

        InitTours();
        Breadcrumbs.Drop("UI", breadcrumbCategory, Name);
    }

    private void ApplyColorPresetRange()
    {
        var colorPresetFader = FindFaderOfChannelType(ChannelType.ColorPreset);
        var presets = colorPresetFader?.Settings?.Metadata?.Presets;

        if (presets is null)
            return;

        // Max over nullable values yields null when no preset matches these categories, and the
        // pattern below skips that case.
        var maxNonStatic = presets
            .Where(p => p.Category is ChannelFunctionCategory.Static or ChannelFunctionCategory.Sound or ChannelFunctionCategory.OnlyPaletteRecall)
            .Select(p => (int?)p.MaxValue)
            .Max();

        // The pattern fails on null, so the floor is raised only when the highest matching preset
        // value is below 0xFF.
        if (maxNonStatic is < 0xFF)
        {
            // The value just above the matching presets, as a percentage; for example, a maximum
            // of 127 gives (128 / MaxDmxValue) * 100.
            var percentMin = (((maxNonStatic!.Value + 1) / AppConstraints.MaxDmxValue) * 100);
            PercentMin = percentMin;
            // Lifts each handle to the new floor; handles already above it keep their values.
            SetPercentRange(Math.Max(PercentLow, percentMin), Math.Max(PercentHi, percentMin));
        }
    }

    private void SubscribeUserValue(IReadOnlyList<IFaderUserValueHandler>? handlers)
    {
        if (handlers is null)
            return;

        for (int i = 0; i < handlers.Count; i++)
        {
            IEnumerable<IFaderViewModel>? faders = handlers[i].Faders;
            if (faders != null)
            {
                foreach (IFaderViewModel fader in faders)
                {
                    // WhenAnyValue also emits the current value on subscribe, so installing a
                    // mover queues one throttled re-read.
                    fader.WhenAnyValue(o => o.UserValue)
                        .Subscribe(OnFaderChanged)
                        .DisposeWith(_handlerDisposables);
                }
            }
        }
    }

    private void OnFaderChanged(double _)
    {
        // Ignores changes made while this view model is moving or reading faders itself.
        if (!_applying)
            return;

        _debounceSubject.OnNext(Unit.Default);
    }

    private readonly Subject<Unit> _debounceSubject = new();
    private CompositeDisposable _handlerDisposables = [];
    /// <summary>
    /// When false, ApplyToFaders and OnFaderChanged return early and SetLowAndHiFromFaders does
    /// nothing; each user of the flag restores true in a finally block.
    /// </summary>
    private bool _applying = true;

    private IReadOnlyList<IFaderUserValueHandler> GetHandlers()
    {
        // Returns an empty list when no mover is installed, so callers need no null checks.
        return Mover?.Handlers ?? [];
    }

    /// <summary>
    /// Gets the set low and hi from faders command.
    /// </summary>
    /// <value>
    /// The set low and hi from faders command.
    /// </value>
    public ICommand SetLowAndHiFromFadersCommand
    {
        get => _setLowAndHiFromFadersCommand;
        private set => _setLowAndHiFromFadersCommand = value;
    }

    private void SetLowAndHiFromFaders()
    {
        if (_applying)
        {
            try
            {
                // Stops SetPercentRange from pushing the values it has just read back into the
                // faders.
                _applying = false;
                (double low, double hi) min0Max1 = (0, 0);

                var handlers = GetHandlers();
                if (handlers.Any())
                {
                    // Without handlers the range falls back to 0..0.
                    min0Max1 = Converter.GetLimitsInPercent(handlers);
                }

                // Keeps the read-back inside the current limits; with a raised minimum of 50 and
                // faders at 10..80, the result is 50..80.
                double minPercent = Math.Clamp(min0Max1.low, PercentMin, PercentMax);
                double maxPercent = Math.Clamp(min0Max1.hi, PercentMin, PercentMax);

                SetPercentRange(minPercent, maxPercent);
            }
            finally
            {
                _applying = true;
            }

            // Recorded after the flag is restored, and only when the read actually ran.
            TrackSelections("set_low_high_from_faders");
        }
    }

    private void ApplyToFaders((double low, double hi) po)
    {
        // Returns when the flag is already false, as during a reset, a read-back or a move in
        // progress.
        if (!_applying)
            return;

        double low, hi;

        try
        {
            // Fader notices raised during Move are ignored, so the move does not trigger a re-read
            // of the range.
            _applying = false;
            low = PercentLow;
            hi = PercentHi;

            var mover = Mover;
            // The finally block still restores the flag on this early return.
            if (mover is null)
                return;
            mover.Move(low, hi);
        }
        finally
        {
            _applying = true;
        }
    }

    /// <summary>
    /// Gets the reset command.
    /// </summary>
    /// <value>
    /// The reset command.
    /// </value>
    public ICommand ResetCommand
    {
        get => _resetCommand;
        private set => _resetCommand = value;
    }

    /// <summary>
    /// Called when reset is requested.
    /// </summary>
    private void OnReset()
    {
        Reset();
        TrackSelections("reset");
    }

    /// <summary>
    /// Resets to PercentMin rather than 0, so a raised color preset floor is kept.
    /// </summary>
    private void Reset()
        => SetPercentRange(PercentMin, PercentMin);

    private void TrackSelections(string field, double? value = null)
    {
        // Analytics failures are swallowed so that a tracking error never interrupts the user's
        // action.
        try
        {
            var props = new Dictionary<string, object>
            {
                ["page"] = "main",
                ["group"] = "attribute_manager",
                ["field"] = field,
                ["channel_type"] = ChannelType.ToString(),
                ["attribute_type"] = "range"
            };
            if (value.HasValue) props["value"] = value.Value;
            // Only the read-back event gets an identity, made up of the field and the channel
            // type.
            var identity = field == "set_low_high_from_faders" ? $"{field}:{ChannelType}" : null;
            Services.Analytics.Track(AnalyticsEvents.AttributeEdited, props, identity);
        }
        catch
        {
        }
    }

    #endregion

    /// <summary>
    /// Binds the three MIDI zone states under the channel type key and is disposed with the view
    /// model.
    /// </summary>
    private void InitHoverBinding()
        => MidiControlWindowSubscriptions.Param(MidiLow, MidiMedium, MidiHi, Services.MidiLearnService, ChannelType.ToString(), Name, Disposables);

    private void InitContextMenu()
        => MidiControlWindowSubscriptions.Preset(MidiLow, MidiMedium, MidiHi, Services.MidiLearnService, Services.ConfigurationStore, ChannelType.ToString(), Disposables);

    /// <summary>
    /// Called on each mover install to refresh how presets appear on the MIDI zones.
    /// </summary>
    private void InitTours()
        => MidiControlWindowSubscriptions.RefreshPresetDisplay(MidiLow, MidiMedium, MidiHi, Services.ConfigurationStore, ChannelType.ToString());

    public override void Dispose()
    {
        // The base disposables, including the debounce pipeline, go first, then the current fader
        // subscriptions.
        GC.SuppressFinalize(this);
        base.Dispose();
        _handlerDisposables.Dispose();
    }
}
