/*
 * Implements a templated two-handle range slider that draws its lower and upper values as five
 * Border elements positioned by margin along the chosen axis. It also has a MIDI learn mode in
 * which clicks select a zone instead of dragging. OnPropertyChanged coerces values into [Minimum,
 * Maximum], recomputes the geometry in UpdateLayout and keeps paired properties in step: the
 * values with SelectedRange and with the LowerSelectedValue/UpperSelectedValue aliases, and
 * SelectedZone with three boolean flags. Each pairing has its own guard field so that a write made
 * while syncing does not bounce back. Pointer input goes through HitTest, which repeats the layout
 * arithmetic, and drags feed values through SetRangeFromUser, the method here that enforces lower
 * at or below upper.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using CommunityToolkit.Diagnostics;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// A dual-handle range slider that lets the user select a low and high value
/// within a fixed range. Supports horizontal and vertical orientation.
/// </summary>
[PseudoClasses(":horizontal", ":vertical", ":midilearn", ":lowerhover", ":trackhover", ":upperhover", ":lowerselected", ":trackselected", ":upperselected")]
public class RalbenorRangeSlider : TemplatedControl
{
    // ── Styled properties ────────────────────────────────────────────────

    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, double>(nameof(Minimum), 0d);

    /// <summary>
    /// When Minimum or Maximum changes, OnPropertyChanged re-runs coercion on both values, so they
    /// are pulled back inside the new limits.
    /// </summary>
    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, double>(nameof(Maximum), 255d);

    /// <summary>
    /// Coercion clamps only to [Minimum, Maximum], never against UpperValue, so a direct set or
    /// binding can leave LowerValue above UpperValue; only SetRangeFromUser orders the pair.
    /// </summary>
    public static readonly StyledProperty<double> LowerValueProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, double>(nameof(LowerValue), 0d,
            coerce: CoerceLowerValue);

    public static readonly StyledProperty<double> UpperValueProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, double>(nameof(UpperValue), 0d,
            coerce: CoerceUpperValue);

    /// <summary>
    /// Shares ScrollBar's property, with the default overridden to Horizontal in the static
    /// constructor; the axis decides layout, hit testing, drag direction and tooltip sizing.
    /// </summary>
    public static readonly StyledProperty<Orientation> OrientationProperty =
        ScrollBar.OrientationProperty.AddOwner<RalbenorRangeSlider>();

    /// <summary>
    /// Inverting mirrors both value fractions and swaps which value is drawn first along the axis;
    /// layout, hit testing and dragging all apply the same swap.
    /// </summary>
    public static readonly StyledProperty<bool> InvertedProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, bool>(nameof(Inverted), false);

    public static readonly StyledProperty<bool> FineMovementEnabledProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, bool>(nameof(FineMovementEnabled), false);

    /// <summary>
    /// Scale factor applied to the drag value delta when <see cref="FineMovementEnabled"/>
    /// is true.
    /// </summary>
    private const double FineMovementScale = 1.0 / 6.0;

    // ── Slider aspect properties ────────────────────────────────────────

    public static readonly StyledProperty<IBrush> LowerThumbBrushProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, IBrush>(nameof(LowerThumbBrush), null);

    public static readonly StyledProperty<IBrush> UpperThumbBrushProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, IBrush>(nameof(UpperThumbBrush), null);

    public static readonly StyledProperty<IBrush> TrackBrushProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, IBrush>(nameof(TrackBrush), null);

    /// <summary>
    /// ThumbSize is the geometry's only size input besides the panel bounds: 20 gives a track
    /// thickness of 14, a 3 px cross offset, and 30 px reserved at each end of the axis.
    /// </summary>
    public static readonly StyledProperty<double> ThumbSizeProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, double>(nameof(ThumbSize), 20d);

    public static readonly StyledProperty<CornerRadius> CornerRadiusProperty =
        Border.CornerRadiusProperty.AddOwner<RalbenorRangeSlider>();

    /// <summary>
    /// Not enforced when set; it only takes effect in SetRangeFromUser and when a press chooses the
    /// drag zone, so values already apart stay apart until the next user change.
    /// </summary>
    public static readonly StyledProperty<bool> IsSingleValueProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, bool>(nameof(IsSingleValue), false);

    /// <summary>
    /// Switches pointer handling from dragging to zone selection and hover tracking, and drives the
    /// :midilearn pseudo-class and tooltip visibility.
    /// </summary>
    public static readonly StyledProperty<bool> IsMidiLearnActiveProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, bool>(nameof(IsMidiLearnActive), false);

    // ── SelectedZone property ────────────────────────────────────────────

    public static readonly StyledProperty<MidiZone> SelectedZoneProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, MidiZone>(nameof(SelectedZone), MidiZone.None);

    // ── Two-way binding sugar properties ────────────────────────────────

    public static readonly StyledProperty<bool> IsMidiMinimumSelectedProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, bool>(nameof(IsMidiMinimumSelected), false);

    public static readonly StyledProperty<bool> IsMidiMediumSelectedProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, bool>(nameof(IsMidiMediumSelected), false);

    public static readonly StyledProperty<bool> IsMidiMaximumSelectedProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, bool>(nameof(IsMidiMaximumSelected), false);

    /// <summary>
    /// Guard shared by the two zone sync methods: while true, any change to SelectedZone or a flag
    /// that they cause returns early instead of syncing back the other way.
    /// </summary>
    private bool _syncingSelectionProperties;

    // ── SelectedRange property ───────────────────────────────────────────

    public static readonly StyledProperty<SliderRange> SelectedRangeProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, SliderRange>(
            nameof(SelectedRange),
            default(SliderRange),
            defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Set while LowerValue and UpperValue are written as a pair, so PublishSelectedRange skips the
    /// half-updated state and ApplySelectedRange does not re-enter; SelectedRange then receives one
    /// complete pair.
    /// </summary>
    private bool _settingBothEnds;

    // ── Alias properties ────────────────────────────────────────────────

    public static readonly StyledProperty<double> LowerSelectedValueProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, double>(nameof(LowerSelectedValue), 0d);

    public static readonly StyledProperty<double> UpperSelectedValueProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, double>(nameof(UpperSelectedValue), 0d);

    /// <summary>
    /// Alias of IsMidiLearnActive; a write here is copied across by SyncValueAliases.
    /// </summary>
    public static readonly StyledProperty<bool> IsMidiLearnProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, bool>(nameof(IsMidiLearn), false);

    public static readonly StyledProperty<Brush> ThumbBackgroundProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, Brush>(nameof(ThumbBackground), null);

    /// <summary>
    /// Guard for SyncValueAliases: the copy it makes raises a change on the partner property, which
    /// would otherwise copy straight back.
    /// </summary>
    private bool _syncingValueAliases;

    // ── Header + MIDI hint properties ──────────────────────────────────────

    public static readonly StyledProperty<string> HeaderTextProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, string>(nameof(HeaderText), string.Empty);

    public static readonly StyledProperty<string> MidiMinimumTextProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, string>(nameof(MidiMinimumText), string.Empty);

    public static readonly StyledProperty<string> MidiMediumTextProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, string>(nameof(MidiMediumText), string.Empty);

    public static readonly StyledProperty<string> MidiMaximumTextProperty =
        AvaloniaProperty.Register<RalbenorRangeSlider, string>(nameof(MidiMaximumText), string.Empty);

    // ── Private fields ────────────────────────────────────────────────────

    private Border? _lowerThumb;
    /// <summary>
    /// Template elements, null until OnApplyTemplate finds them or when the template has no element
    /// with that name; UpdateLayout does nothing unless all five Borders are present.
    /// </summary>
    private Border? _lowerTrack;
    private Border? _track;
    private Border? _upperTrack;
    private Border? _upperThumb;
    /// <summary>
    /// Its bounds give the axis length and the coordinate space for pointer positions; without it
    /// the control's own Bounds are used.
    /// </summary>
    private Panel? _sliderPanel;
    /// <summary>
    /// Shown only in learn mode and sized along the axis to the slider panel.
    /// </summary>
    private Grid? _midiTooltipContent;

    // Drag state — single-zone. The zone under the pointer at press time
    // drives the interaction for the entire drag, regardless of how far the
    // pointer travels.
    private MidiZone _dragZone;

    // Saved at press time. The slider derives the new value from the
    // pointer's *absolute* travel since press, so releasing the pointer
    // back to where it started recovers the original value exactly.
    private Point _dragStartPoint;
    private double _dragStartLowerValue;
    private double _dragStartUpperValue;

    // Hover state for MIDI Learn mode
    private MidiZone _hoverZone;

    // ── CLR property wrappers ────────────────────────────────────────────

    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double LowerValue
    {
        get => GetValue(LowerValueProperty);
        set => SetValue(LowerValueProperty, value);
    }

    private static double CoerceLowerValue(AvaloniaObject obj, double value)
    {
        if (obj is RalbenorRangeSlider self)
        {
            // Max is applied before Min, so with Minimum above Maximum the result is Maximum:
            // Minimum 10, Maximum 5, value 7 gives 10, then 5.
            value = Math.Max(value, self.Minimum);
            value = Math.Min(value, self.Maximum);
        }
        return value;
    }

    public double UpperValue
    {
        get => GetValue(UpperValueProperty);
        set => SetValue(UpperValueProperty, value);
    }

    private static double CoerceUpperValue(AvaloniaObject obj, double value)
    {
        if (obj is RalbenorRangeSlider self)
        {
            // Same clamp as the lower value, with no check against LowerValue.
            value = Math.Max(value, self.Minimum);
            value = Math.Min(value, self.Maximum);
        }
        return value;
    }

    /// <summary>
    /// Gets or sets the orientation of the slider.
    /// </summary>
    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>
    /// When true, the slider values are reversed.
    /// </summary>
    public bool Inverted
    {
        get => GetValue(InvertedProperty);
        set => SetValue(InvertedProperty, value);
    }

    /// <summary>
    /// When true, the drag value delta is multiplied by <see cref="FineMovementScale"/>
    /// (1/6) for fine-grained control. Off by default.
    /// </summary>
    public bool FineMovementEnabled
    {
        get => GetValue(FineMovementEnabledProperty);
        set => SetValue(FineMovementEnabledProperty, value);
    }

    // ── Slider aspect wrappers ──────────────────────────────────────────

    /// <summary>
    /// Gets or sets the brush used to paint the lower thumb.
    /// </summary>
    public IBrush LowerThumbBrush
    {
        get => GetValue(LowerThumbBrushProperty);
        set => SetValue(LowerThumbBrushProperty, value);
    }

    /// <summary>
    /// Gets or sets the brush used to paint the upper thumb.
    /// </summary>
    public IBrush UpperThumbBrush
    {
        get => GetValue(UpperThumbBrushProperty);
        set => SetValue(UpperThumbBrushProperty, value);
    }

    /// <summary>
    /// Gets or sets the brush used to paint the slider track.
    /// </summary>
    public IBrush TrackBrush
    {
        get => GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    /// <summary>
    /// Gets or sets the size of each thumb in pixels.
    /// </summary>
    public double ThumbSize
    {
        get => GetValue(ThumbSizeProperty);
        set => SetValue(ThumbSizeProperty, value);
    }

    /// <summary>
    /// Gets or sets the corner radius of the slider border.
    /// </summary>
    public CornerRadius CornerRadius
    {
        get => GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>
    /// When true, the slider produces a single value (LowerValue = UpperValue).
    /// </summary>
    public bool IsSingleValue
    {
        get => GetValue(IsSingleValueProperty);
        set => SetValue(IsSingleValueProperty, value);
    }

    /// <summary>
    /// When true, the slider enters MIDI learn overlay mode.
    /// </summary>
    public bool IsMidiLearnActive
    {
        get => GetValue(IsMidiLearnActiveProperty);
        set => SetValue(IsMidiLearnActiveProperty, value);
    }

    public MidiZone SelectedZone
    {
        get => GetValue(SelectedZoneProperty);
        set => SetValue(SelectedZoneProperty, value);
    }

    public bool IsMidiMinimumSelected
    {
        get => GetValue(IsMidiMinimumSelectedProperty);
        set => SetValue(IsMidiMinimumSelectedProperty, value);
    }

    public bool IsMidiMediumSelected
    {
        get => GetValue(IsMidiMediumSelectedProperty);
        set => SetValue(IsMidiMediumSelectedProperty, value);
    }

    public bool IsMidiMaximumSelected
    {
        get => GetValue(IsMidiMaximumSelectedProperty);
        set => SetValue(IsMidiMaximumSelectedProperty, value);
    }

    /// <summary>
    /// Syncs the three boolean zone properties from the current <see cref="SelectedZone"/> value.
    /// </summary>
    private void SyncBooleanPropertiesFromZone()
    {
        // Returns when reached through SyncZoneFromBooleanProperty's own zone write; that method
        // calls this again after releasing the guard, so the flags still end up matching.
        if (_syncingSelectionProperties)
        {
            return;
        }

        _syncingSelectionProperties = true;
        try
        {
            // SetCurrentValue changes the effective value without replacing a binding on the flag;
            // each write raises a change that re-enters SyncZoneFromBooleanProperty, which the
            // guard stops.
            SetCurrentValue(IsMidiMinimumSelectedProperty, SelectedZone == MidiZone.Lower);
            SetCurrentValue(IsMidiMediumSelectedProperty, SelectedZone == MidiZone.Track);
            SetCurrentValue(IsMidiMaximumSelectedProperty, SelectedZone == MidiZone.Upper);
        }
        finally
        {
            _syncingSelectionProperties = false;
        }
    }

    /// <summary>
    /// Syncs <see cref="SelectedZone"/> from whichever boolean property changed.
    /// </summary>
    private void SyncZoneFromBooleanProperty(AvaloniaPropertyChangedEventArgs change)
    {
        if (_syncingSelectionProperties)
        {
            return;
        }

        _syncingSelectionProperties = true;
        try
        {
            bool value = change.GetNewValue<bool>();

            if (change.Property == IsMidiMinimumSelectedProperty)
            {
                // Turning a flag on selects its zone; turning it off clears the zone only if that
                // zone is current, so with the zone at Upper, setting IsMidiMinimumSelected false
                // leaves Upper selected.
                SelectedZone = value ? MidiZone.Lower : (SelectedZone == MidiZone.Lower ? MidiZone.None : SelectedZone);
            }
            else if (change.Property == IsMidiMediumSelectedProperty)
            {
                SelectedZone = value ? MidiZone.Track : (SelectedZone == MidiZone.Track ? MidiZone.None : SelectedZone);
            }
            else if (change.Property == IsMidiMaximumSelectedProperty)
            {
                SelectedZone = value ? MidiZone.Upper : (SelectedZone == MidiZone.Upper ? MidiZone.None : SelectedZone);
            }
        }
        finally
        {
            _syncingSelectionProperties = false;
        }

        // The other flags follow the zone once the guard is released.
        SyncBooleanPropertiesFromZone();
    }

    public SliderRange SelectedRange
    {
        get => GetValue(SelectedRangeProperty);
        set => SetValue(SelectedRangeProperty, value);
    }

    /// <summary>
    /// Called after each single-end change and once by SetRangeFromUser after both ends; the new
    /// SelectedRange re-enters ApplySelectedRange, which writes back the same two values, so
    /// nothing further changes.
    /// </summary>
    private void PublishSelectedRange()
    {
        if (!_settingBothEnds)
        {
            SelectedRange = new SliderRange(LowerValue, UpperValue);
        }
    }

    /// <summary>
    /// Writes Lower before Upper with no ordering check; each write still runs coercion, layout and
    /// alias sync but not publishing, so SelectedRange keeps the pair as given even if coercion
    /// clamped a value.
    /// </summary>
    private void ApplySelectedRange(SliderRange range)
    {
        if (_settingBothEnds)
        {
            return;
        }

        _settingBothEnds = true;
        try
        {
            LowerValue = range.Lower;
            UpperValue = range.Upper;
        }
        finally
        {
            _settingBothEnds = false;
        }
    }

    public double LowerSelectedValue
    {
        get => GetValue(LowerSelectedValueProperty);
        set => SetValue(LowerSelectedValueProperty, value);
    }

    public double UpperSelectedValue
    {
        get => GetValue(UpperSelectedValueProperty);
        set => SetValue(UpperSelectedValueProperty, value);
    }

    public bool IsMidiLearn
    {
        get => GetValue(IsMidiLearnProperty);
        set => SetValue(IsMidiLearnProperty, value);
    }

    public Brush ThumbBackground
    {
        get => GetValue(ThumbBackgroundProperty);
        set => SetValue(ThumbBackgroundProperty, value);
    }

    /// <summary>
    /// Keeps the value and MIDI learn alias properties in sync with their counterparts.
    /// </summary>
    private void SyncValueAliases(AvaloniaPropertyChangedEventArgs change)
    {
        if (_syncingValueAliases)
        {
            return;
        }

        _syncingValueAliases = true;
        try
        {
            if (change.Property == LowerValueProperty)
            {
                // The alias write raises its own change, which reaches this method again and stops
                // at the guard.
                LowerSelectedValue = LowerValue;
            }
            else if (change.Property == LowerSelectedValueProperty)
            {
                // LowerValue's coercion still applies here, so the alias can hold a value the
                // slider clamped: with Maximum 255, an alias of 300 gives LowerValue 255 while the
                // alias stays 300.
                LowerValue = LowerSelectedValue;
            }
            else if (change.Property == UpperValueProperty)
            {
                UpperSelectedValue = UpperValue;
            }
            else if (change.Property == UpperSelectedValueProperty)
            {
                UpperValue = UpperSelectedValue;
            }
            else if (change.Property == IsMidiLearnActiveProperty)
            {
                IsMidiLearn = IsMidiLearnActive;
            }
            else if (change.Property == IsMidiLearnProperty)
            {
                IsMidiLearnActive = IsMidiLearn;
            }
        }
        finally
        {
            _syncingValueAliases = false;
        }
    }

    public string HeaderText
    {
        get => GetValue(HeaderTextProperty);
        set => SetValue(HeaderTextProperty, value);
    }

    public string MidiMinimumText
    {
        get => GetValue(MidiMinimumTextProperty);
        set => SetValue(MidiMinimumTextProperty, value);
    }

    public string MidiMediumText
    {
        get => GetValue(MidiMediumTextProperty);
        set => SetValue(MidiMediumTextProperty, value);
    }

    public string MidiMaximumText
    {
        get => GetValue(MidiMaximumTextProperty);
        set => SetValue(MidiMaximumTextProperty, value);
    }

    // ── Lifecycle ─────────────────────────────────────────────────────

    static RalbenorRangeSlider()
    {
        // The properties listed below invalidate rendering or arrangement when they change, and
        // the arrange pass then repositions the elements through ArrangeOverride.
        OrientationProperty.OverrideDefaultValue<RalbenorRangeSlider>(Orientation.Horizontal);
        AffectsRender<RalbenorRangeSlider>(
            BackgroundProperty,
            ForegroundProperty,
            LowerThumbBrushProperty,
            UpperThumbBrushProperty,
            TrackBrushProperty,
            CornerRadiusProperty);
        AffectsArrange<RalbenorRangeSlider>(
            MinimumProperty,
            MaximumProperty,
            LowerValueProperty,
            UpperValueProperty,
            OrientationProperty,
            InvertedProperty,
            ThumbSizeProperty);
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Find returns null for a name the template lacks; that field stays null and the geometry
        // methods return early or give an empty Rect.
        _lowerThumb = e.NameScope.Find<Border>("PART_LowerThumb");
        _lowerTrack = e.NameScope.Find<Border>("PART_LowerTrack");
        _track = e.NameScope.Find<Border>("PART_Track");
        _upperTrack = e.NameScope.Find<Border>("PART_UpperTrack");
        _upperThumb = e.NameScope.Find<Border>("PART_UpperThumb");
        _sliderPanel = e.NameScope.Find<Panel>("PART_SliderPanel");
        _midiTooltipContent = e.NameScope.Find<Grid>("PART_MidiTooltipContent");

        // Positions the elements at once, which only takes effect when the panel already has a
        // size; the Bounds branch and ArrangeOverride cover the later passes.
        UpdateLayout();
        UpdateMidiTooltipVisibility();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // The branches are exclusive, so each property change is handled by exactly one of them.
        if (change.Property == OrientationProperty)
        {
            UpdateOrientationPseudoClasses();
            UpdateLayout();
        }
        else if (change.Property == MinimumProperty
            || change.Property == MaximumProperty
            || change.Property == LowerValueProperty
            || change.Property == UpperValueProperty
            || change.Property == InvertedProperty
            || change.Property == ThumbSizeProperty)
        {
            // Re-coerces both values against the new limits; each value that moves raises its own
            // change and returns through this branch to sync its alias and publish the range.
            if (change.Property == MinimumProperty || change.Property == MaximumProperty)
            {
                CoerceValue(LowerValueProperty);
                CoerceValue(UpperValueProperty);
            }
            UpdateLayout();
            if (change.Property == LowerValueProperty
                || change.Property == UpperValueProperty)
            {
                // Alias sync and publishing run only for value changes, after layout has been
                // updated.
                SyncValueAliases(change);
                PublishSelectedRange();
            }
        }
        else if (change.Property == SelectedRangeProperty)
        {
            ApplySelectedRange(change.GetNewValue<SliderRange>());
        }
        else if (change.Property == IsMidiLearnActiveProperty)
        {
            // On entry SelectedZone is not written directly: a flag whose effective value drops
            // from true to false raises a change, and SyncZoneFromBooleanProperty then drops the
            // matching zone.
            if (IsMidiLearnActive)
            {
                // Entering learn: clear the boolean zone properties.
                ClearValue(IsMidiMinimumSelectedProperty);
                ClearValue(IsMidiMediumSelectedProperty);
                ClearValue(IsMidiMaximumSelectedProperty);
            }
            else
            {
                // Leaving learn: reset zone to None and clear hover.
                SelectedZone = MidiZone.None;
                ClearHoverState();
            }
            UpdateMidiLearnPseudoClasses();
        }
        else if (change.Property == SelectedZoneProperty)
        {
            // Pseudo-classes first, then flags; the flag writes are skipped when this change came
            // from SyncZoneFromBooleanProperty, which re-syncs them itself afterwards.
            UpdateSelectionPseudoClasses();
            SyncBooleanPropertiesFromZone();
        }
        else if (change.Property == IsMidiMinimumSelectedProperty
            || change.Property == IsMidiMediumSelectedProperty
            || change.Property == IsMidiMaximumSelectedProperty)
        {
            SyncZoneFromBooleanProperty(change);
        }
        else if (change.Property == LowerSelectedValueProperty
            || change.Property == UpperSelectedValueProperty
            || change.Property == IsMidiLearnProperty)
        {
            SyncValueAliases(change);
        }
        else if (change.Property == Visual.BoundsProperty)
        {
            var oldBounds = change.GetOldValue<Rect>();
            var newBounds = change.GetNewValue<Rect>();

            // Measured on the control's own Bounds, while UpdateLayout reads the slider panel's
            // bounds when that panel exists.
            bool isHorizontal = Orientation == Orientation.Horizontal;
            double oldLength = isHorizontal ? oldBounds.Width : oldBounds.Height;
            double newLength = isHorizontal ? newBounds.Width : newBounds.Height;

            // Redo the layout once the slider's extent on its axis becomes non-zero.
            if (oldLength <= 0 && newLength > 0)
            {
                UpdateLayout();
            }
        }
    }

    // ── Visual updates ────────────────────────────────────────────────

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Layout runs after the base arrange so the panel's bounds reflect this pass; the Margin
        // and size writes below happen inside arrangement.
        var result = base.ArrangeOverride(finalSize);
        UpdateLayout();
        return result;
    }

    /// <summary>
    /// Updates the visual positions of the thumbs and track based on <see cref="LowerValue"/> and <see cref="UpperValue"/>.
    /// </summary>
    private void UpdateLayout()
    {
        if (_lowerThumb == null || _upperThumb == null
            || _track == null || _lowerTrack == null || _upperTrack == null)
        {
            return;
        }

        bool isHorizontal = Orientation == Orientation.Horizontal;
        // Panel bounds when the template has a slider panel, otherwise the control's own bounds.
        Rect bounds = _sliderPanel?.Bounds ?? Bounds;
        double length = isHorizontal ? bounds.Width : bounds.Height;

        // A zero, NaN or infinite axis length means no layout has happened yet; the elements keep
        // their previous geometry.
        if (length <= 0 || double.IsNaN(length) || double.IsInfinity(length))
        {
            return;
        }

        // A range of zero or less gives no scale to map values onto, so the elements are left
        // unchanged.
        double range = Maximum - Minimum;
        if (range <= 0)
        {
            return;
        }

        // Track thickness is derived from thumb size (narrower than the thumb).
        double trackThickness = Math.Max(ThumbSize - 6, 4);
        // The thumbs are drawn at track thickness, centred by this offset: ThumbSize 20 gives
        // thickness 14, offset 3 and corner radius 7; ThumbSize 8 gives thickness 4 and offset 2.
        double trackOffset = (ThumbSize - trackThickness) / 2;
        double trackCornerRadius = trackThickness / 2;

        // Five elements laid out along the slider's primary axis:
        // [LowerThumb][LowerTrack][Track][UpperTrack][UpperThumb]
        double lowerThumbCenter = ThumbSize / 2;
        // One and a half ThumbSize is reserved at each end, and usableSpace is the travel left for
        // the values: ThumbSize 20 and length 200 give 200 − 60 − 6 = 134.
        double lowerTrackStart = ThumbSize + lowerThumbCenter;
        double usableSpace = length - lowerTrackStart * 2 - trackOffset * 2;
        // When the panel is too short, both positions collapse to fixed spots, the first at
        // trackOffset and the second at trackOffset plus lowerTrackStart.
        if (usableSpace < 0)
        {
            usableSpace = 0;
        }

        // Fractions of the range, unclamped here; values outside the range are held in place by
        // the position clamps below.
        double bottomPosition = (LowerValue - Minimum) / range;
        double topPosition = (UpperValue - Minimum) / range;

        if (Inverted)
        {
            // Minimum 0, Maximum 100, Lower 20, Upper 70 give 0.2 and 0.7, mirrored to 0.8 and
            // 0.3, then swapped to 0.3 and 0.8, so the first thumb along the axis shows
            // UpperValue.
            bottomPosition = 1 - bottomPosition;
            topPosition = 1 - topPosition;
            (bottomPosition, topPosition) = (topPosition, bottomPosition);
        }

        // With usableSpace 134, Lower 25 and Upper 75 of 0–100: lower thumb at 33.5 + 3 = 36.5,
        // second position at 100.5 + 3 + 30 = 133.5.
        double lowerThumbPos = Math.Clamp(bottomPosition * usableSpace, 0, usableSpace) + trackOffset;
        double trackThumbPos = Math.Clamp(topPosition * usableSpace, 0, usableSpace) + trackOffset + lowerTrackStart;
        // The middle track starts after the lower thumb and lower track piece: 36.5 + 30 = 66.5,
        // giving length 67; it is zero when the second position lies before that start.
        double trackStart = lowerThumbPos + lowerTrackStart;
        double trackLength = Math.Max(0, trackThumbPos - trackStart);

        // Cross-axis offset that centres the track-thick elements in the panel: a height of 30
        // with thickness 14 gives round(8) = 8.
        double thumbThickness = isHorizontal
            ? Math.Round((bounds.Height - trackThickness) / 2)
            : Math.Round((bounds.Width - trackThickness) / 2);

        if (isHorizontal)
        {
            // Left/Top alignment makes each Margin an absolute offset. With the example numbers
            // the chain is contiguous: lower thumb 36.5–56.5, lower track 56.5–66.5, track
            // 66.5–133.5, upper track 133.5–143.5, upper thumb 143.5–163.5.
            _lowerThumb.Margin = new Thickness(lowerThumbPos, thumbThickness, 0, 0);
            _lowerThumb.HorizontalAlignment = HorizontalAlignment.Left;
            _lowerThumb.VerticalAlignment = VerticalAlignment.Top;
            _lowerThumb.Width = ThumbSize;
            _lowerThumb.Height = trackThickness;
            // Only the outer end of each thumb is rounded and the three track pieces are square.
            _lowerThumb.CornerRadius = new CornerRadius(trackCornerRadius, 0, 0, trackCornerRadius);

            _lowerTrack.Margin = new Thickness(lowerThumbPos + ThumbSize, thumbThickness, 0, 0);
            _lowerTrack.HorizontalAlignment = HorizontalAlignment.Left;
            _lowerTrack.VerticalAlignment = VerticalAlignment.Top;
            _lowerTrack.Width = lowerThumbCenter;
            _lowerTrack.Height = trackThickness;
            _lowerTrack.CornerRadius = new CornerRadius(0);

            _track.Margin = new Thickness(trackStart, thumbThickness, 0, 0);
            _track.HorizontalAlignment = HorizontalAlignment.Left;
            _track.VerticalAlignment = VerticalAlignment.Top;
            _track.Width = trackLength;
            _track.Height = trackThickness;
            _track.CornerRadius = new CornerRadius(0);

            _upperTrack.Margin = new Thickness(trackThumbPos, thumbThickness, 0, 0);
            _upperTrack.HorizontalAlignment = HorizontalAlignment.Left;
            _upperTrack.VerticalAlignment = VerticalAlignment.Top;
            _upperTrack.Width = lowerThumbCenter;
            _upperTrack.Height = trackThickness;
            _upperTrack.CornerRadius = new CornerRadius(0);

            _upperThumb.Margin = new Thickness(trackThumbPos + lowerThumbCenter, thumbThickness, 0, 0);
            _upperThumb.HorizontalAlignment = HorizontalAlignment.Left;
            _upperThumb.VerticalAlignment = VerticalAlignment.Top;
            _upperThumb.Width = ThumbSize;
            _upperThumb.Height = trackThickness;
            _upperThumb.CornerRadius = new CornerRadius(0, trackCornerRadius, trackCornerRadius, 0);
        }
        else
        {
            // The vertical branch swaps margin axes and width with height; the lower thumb rounds
            // its top corners and the upper thumb its bottom corners.
            _lowerThumb.Margin = new Thickness(thumbThickness, lowerThumbPos, 0, 0);
            _lowerThumb.HorizontalAlignment = HorizontalAlignment.Left;
            _lowerThumb.VerticalAlignment = VerticalAlignment.Top;
            _lowerThumb.Width = trackThickness;
            _lowerThumb.Height = ThumbSize;
            _lowerThumb.CornerRadius = new CornerRadius(trackCornerRadius, trackCornerRadius, 0, 0);

            _lowerTrack.Margin = new Thickness(thumbThickness, lowerThumbPos + ThumbSize, 0, 0);
            _lowerTrack.HorizontalAlignment = HorizontalAlignment.Left;
            _lowerTrack.VerticalAlignment = VerticalAlignment.Top;
            _lowerTrack.Width = trackThickness;
            _lowerTrack.Height = lowerThumbCenter;
            _lowerTrack.CornerRadius = new CornerRadius(0);

            _track.Margin = new Thickness(thumbThickness, trackStart, 0, 0);
            _track.HorizontalAlignment = HorizontalAlignment.Left;
            _track.VerticalAlignment = VerticalAlignment.Top;
            _track.Width = trackThickness;
            _track.Height = trackLength;
            _track.CornerRadius = new CornerRadius(0);

            _upperTrack.Margin = new Thickness(thumbThickness, trackThumbPos, 0, 0);
            _upperTrack.HorizontalAlignment = HorizontalAlignment.Left;
            _upperTrack.VerticalAlignment = VerticalAlignment.Top;
            _upperTrack.Width = trackThickness;
            _upperTrack.Height = lowerThumbCenter;
            _upperTrack.CornerRadius = new CornerRadius(0);

            _upperThumb.Margin = new Thickness(thumbThickness, trackThumbPos + lowerThumbCenter, 0, 0);
            _upperThumb.HorizontalAlignment = HorizontalAlignment.Left;
            _upperThumb.VerticalAlignment = VerticalAlignment.Top;
            _upperThumb.Width = trackThickness;
            _upperThumb.Height = ThumbSize;
            _upperThumb.CornerRadius = new CornerRadius(0, 0, trackCornerRadius, trackCornerRadius);
        }
    }

    /// <summary>
    /// Rebuilds UpdateLayout's lower-thumb position without reading the elements, as a Rect at
    /// cross-axis origin 0 spanning the panel's full thickness; it is empty when the thumb is
    /// absent, the panel is unsized or the range is zero or less.
    /// </summary>
    public Rect GetLowerThumbBounds()
    {
        if (_lowerThumb is null)
        {
            return new Rect();
        }

        bool isHorizontal = Orientation == Orientation.Horizontal;
        double length = isHorizontal ? SliderBounds.Width : SliderBounds.Height;
        double thickness = isHorizontal ? SliderBounds.Height : SliderBounds.Width;

        if (length <= 0)
        {
            return new Rect();
        }

        double range = Maximum - Minimum;
        if (range <= 0)
        {
            return new Rect();
        }

        double trackThickness = Math.Max(ThumbSize - 6, 4);
        double trackOffset = (ThumbSize - trackThickness) / 2;
        double thumbCenter = ThumbSize / 2;
        double lowerTrackStart = ThumbSize + thumbCenter;
        // Flooring at zero here has the same effect as UpdateLayout's reset of a negative
        // usableSpace.
        double usableSpace = Math.Max(0, length - lowerTrackStart * 2 - trackOffset * 2);

        double bottomPosition = (LowerValue - Minimum) / range;
        double topPosition = (UpperValue - Minimum) / range;

        if (Inverted)
        {
            bottomPosition = 1 - bottomPosition;
            topPosition = 1 - topPosition;
            (bottomPosition, topPosition) = (topPosition, bottomPosition);
        }

        double pos = Math.Clamp(bottomPosition * usableSpace, 0, usableSpace) + trackOffset;

        if (isHorizontal)
        {
            return new Rect(pos, 0, ThumbSize, thickness);
        }

        return new Rect(0, pos, thickness, ThumbSize);
    }

    /// <summary>
    /// Starts at the second position plus ThumbSize/2, matching the upper thumb's Margin in
    /// UpdateLayout: 133.5 + 10 = 143.5 in the example.
    /// </summary>
    public Rect GetUpperThumbBounds()
    {
        if (_upperThumb is null)
        {
            return new Rect();
        }

        bool isHorizontal = Orientation == Orientation.Horizontal;
        double length = isHorizontal ? SliderBounds.Width : SliderBounds.Height;
        double thickness = isHorizontal ? SliderBounds.Height : SliderBounds.Width;

        if (length <= 0)
        {
            return new Rect();
        }

        double range = Maximum - Minimum;
        if (range <= 0)
        {
            return new Rect();
        }

        double trackThickness = Math.Max(ThumbSize - 6, 4);
        double trackOffset = (ThumbSize - trackThickness) / 2;
        double thumbCenter = ThumbSize / 2;
        double lowerTrackStart = ThumbSize + thumbCenter;
        double usableSpace = Math.Max(0, length - lowerTrackStart * 2 - trackOffset * 2);

        double bottomPosition = (LowerValue - Minimum) / range;
        double topPosition = (UpperValue - Minimum) / range;

        if (Inverted)
        {
            bottomPosition = 1 - bottomPosition;
            topPosition = 1 - topPosition;
            (bottomPosition, topPosition) = (topPosition, bottomPosition);
        }

        double pos = Math.Clamp(topPosition * usableSpace, 0, usableSpace)
            + trackOffset + lowerTrackStart + thumbCenter;

        if (isHorizontal)
        {
            return new Rect(pos, 0, ThumbSize, thickness);
        }

        return new Rect(0, pos, thickness, ThumbSize);
    }

    public Rect GetTrackBounds()
    {
        if (_track is null)
        {
            return new Rect();
        }

        bool isHorizontal = Orientation == Orientation.Horizontal;
        double length = isHorizontal ? SliderBounds.Width : SliderBounds.Height;
        double thickness = isHorizontal ? SliderBounds.Height : SliderBounds.Width;

        if (length <= 0)
        {
            return new Rect();
        }

        double range = Maximum - Minimum;
        if (range <= 0)
        {
            return new Rect();
        }

        double trackThickness = Math.Max(ThumbSize - 6, 4);
        double trackOffset = (ThumbSize - trackThickness) / 2;
        double thumbCenter = ThumbSize / 2;
        double lowerTrackStart = ThumbSize + thumbCenter;
        double usableSpace = Math.Max(0, length - lowerTrackStart * 2 - trackOffset * 2);

        double bottomPosition = (LowerValue - Minimum) / range;
        double topPosition = (UpperValue - Minimum) / range;

        if (Inverted)
        {
            bottomPosition = 1 - bottomPosition;
            topPosition = 1 - topPosition;
            (bottomPosition, topPosition) = (topPosition, bottomPosition);
        }

        double lowerThumbPos = Math.Clamp(bottomPosition * usableSpace, 0, usableSpace) + trackOffset;
        double trackThumbPos = Math.Clamp(topPosition * usableSpace, 0, usableSpace)
            + trackOffset + lowerTrackStart;
        // Spans from the end of the lower thumb to the start of the upper thumb, taking in both
        // short track pieces; this is the span HitTest reports as Track: 56.5 to 143.5, length 87.
        double trackStart = lowerThumbPos + ThumbSize;
        double trackEnd = trackThumbPos + thumbCenter;
        double trackLength = Math.Max(0, trackEnd - trackStart);

        if (isHorizontal)
        {
            return new Rect(trackStart, 0, trackLength, thickness);
        }

        return new Rect(0, trackStart, thickness, trackLength);
    }

    /// <summary>
    /// Classifies a point in slider-panel coordinates using the same arithmetic as UpdateLayout; it
    /// needs no template elements, only SliderBounds and the values.
    /// </summary>
    public MidiZone HitTest(Point position)
    {
        bool isHorizontal = Orientation == Orientation.Horizontal;
        double length = isHorizontal ? SliderBounds.Width : SliderBounds.Height;
        double thickness = isHorizontal ? SliderBounds.Height : SliderBounds.Width;

        if (length <= 0)
        {
            return MidiZone.None;
        }

        double range = Maximum - Minimum;
        if (range <= 0)
        {
            return MidiZone.None;
        }

        double crossPos = isHorizontal ? position.Y : position.X;
        // Points outside the panel's cross-axis extent give None even when their axis position
        // lies over a thumb.
        if (crossPos < 0 || crossPos > thickness)
        {
            return MidiZone.None;
        }

        // Recompute positions the same way UpdateLayout does
        double trackThickness = Math.Max(ThumbSize - 6, 4);
        double trackOffset = (ThumbSize - trackThickness) / 2;
        double thumbCenter = ThumbSize / 2;
        double lowerTrackStart = ThumbSize + thumbCenter;
        double usableSpace = Math.Max(0, length - lowerTrackStart * 2 - trackOffset * 2);

        double bottomPosition = (LowerValue - Minimum) / range;
        double topPosition = (UpperValue - Minimum) / range;

        if (Inverted)
        {
            bottomPosition = 1 - bottomPosition;
            topPosition = 1 - topPosition;
            (bottomPosition, topPosition) = (topPosition, bottomPosition);
        }

        double lowerThumbPos = Math.Clamp(bottomPosition * usableSpace, 0, usableSpace) + trackOffset;
        double lowerThumbEnd = lowerThumbPos + ThumbSize;
        double trackThumbPos = Math.Clamp(topPosition * usableSpace, 0, usableSpace)
            + trackOffset + lowerTrackStart;
        double upperThumbStart = trackThumbPos + thumbCenter;
        double upperThumbEnd = upperThumbStart + ThumbSize;
        double lowerMin = lowerThumbPos;
        double lowerMax = lowerThumbEnd;
        double upperMin = upperThumbStart;
        double upperMax = upperThumbEnd;

        double checkPos = isHorizontal ? position.X : position.Y;

        // When the thumbs overlap, split the hit area at the midpoint
        // between the start of the lower thumb and the end of the upper one.
        if (lowerMax > upperMin)
        {
            // lowerMax − upperMin equals (first fraction − second fraction) × usableSpace −
            // ThumbSize, so overlap needs the first position more than ThumbSize beyond the
            // second; inverted or not, that requires LowerValue above UpperValue.
            double midpoint = (lowerMin + upperMax) / 2;

            if (checkPos >= lowerMin && checkPos < midpoint)
            {
                return MidiZone.Lower;
            }
            if (checkPos >= midpoint && checkPos < upperMax)
            {
                return MidiZone.Upper;
            }
            return MidiZone.None;
        }

        // No overlap — hit-test in layout order.
        if (checkPos >= lowerMin && checkPos < lowerMax)
        {
            return MidiZone.Lower;
        }
        if (checkPos >= upperMin && checkPos < upperMax)
        {
            return MidiZone.Upper;
        }
        if (checkPos >= lowerMax && checkPos < upperMin)
        {
            return MidiZone.Track;
        }

        return MidiZone.None;
    }

    /// <summary>
    /// The bounds of the internal slider panel, falling back to the control's
    /// own bounds before the template has been applied.
    /// </summary>
    private Rect SliderBounds => _sliderPanel?.Bounds ?? Bounds;

    /// <summary>
    /// Visual that pointer positions are measured against. Falls back to the
    /// control itself if the template has not been applied yet.
    /// </summary>
    private Visual SliderPointerTarget => _sliderPanel ?? (Visual)this;

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new Automation.RalbenorRangeSliderAutomationPeer(this);
    }

    // ── Pointer events ────────────────────────────────────────────────

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // Positions are taken relative to the slider panel so they share HitTest's coordinate
        // space.
        var point = e.GetCurrentPoint(SliderPointerTarget);
        var pointerProps = point.Properties;

        // Presses without the left button pass through unhandled.
        if (!pointerProps.IsLeftButtonPressed)
        {
            return;
        }

        // In learn mode a click selects a zone and never starts a drag; the event is handled even
        // when the click hits no zone.
        if (IsMidiLearnActive)
        {
            var zone = HitTest(point.Position);
            HandleMidiLearnClick(zone);
            e.Handled = true;
            return;
        }

        // Outside every zone no drag starts and the event stays unhandled.
        var hitZone = HitTest(point.Position);
        if (hitZone != MidiZone.None)
        {
            // Single-value sliders collapse any lower/upper click into a
            // track drag, which moves both ends together.
            _dragZone = IsSingleValue ? MidiZone.Track : hitZone;
            // Inverted layouts draw the upper value's thumb first along the axis.
            if (Inverted && _dragZone != MidiZone.Track)
            {
                _dragZone = _dragZone == MidiZone.Lower ? MidiZone.Upper : MidiZone.Lower;
            }
            _dragStartPoint = point.Position;
            _dragStartLowerValue = LowerValue;
            _dragStartUpperValue = UpperValue;
            // Capture keeps move and release events arriving here while the pointer is outside the
            // control; if capture is taken away, OnPointerCaptureLost ends the drag.
            e.Pointer.Capture(this);
            e.Handled = true;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        var point = e.GetCurrentPoint(SliderPointerTarget);

        // Learn mode is checked first, so while it is active moves update hover only and never
        // drag.
        if (IsMidiLearnActive)
        {
            // Update hover zone for MIDI learn overlay
            var hitZone = HitTest(point.Position);
            // Hover pseudo-classes are rewritten only when the zone under the pointer changes.
            if (_hoverZone != hitZone)
            {
                _hoverZone = hitZone;
                UpdateHoverPseudoClasses();
            }
        }
        else if (_dragZone != MidiZone.None)
        {
            // Each move recomputes the values from the total travel since the press.
            HandleDrag(point.Position);
            e.Handled = true;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        // Only an active drag is ended and marked handled; other releases pass through.
        if (_dragZone != MidiZone.None)
        {
            _dragZone = MidiZone.None;
            e.Pointer.Capture(null);
            e.Handled = true;
        }
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Also covers capture lost without a release, so later moves do not continue a finished
        // drag.
        _dragZone = MidiZone.None;
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        // Hover is tracked only in learn mode; entering at other times changes nothing.
        if (IsMidiLearnActive)
        {
            var point = e.GetCurrentPoint(SliderPointerTarget);
            var zone = HitTest(point.Position);
            _hoverZone = zone;
            UpdateHoverPseudoClasses();
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Runs in every mode, so leaving the control always clears the hover pseudo-classes.
        ClearHoverState();
    }

    // ── MIDI learn zone selection ──────────────────────────────────────

    private void HandleMidiLearnClick(MidiZone clickedZone)
    {
        // A click outside every zone keeps the current selection; the SelectedZone write below
        // passes on through OnPropertyChanged to the pseudo-classes and the three flags.
        if (clickedZone == MidiZone.None)
        {
            return;
        }

        if (SelectedZone == clickedZone)
        {
            // Toggle off: same zone selected again
            SelectedZone = MidiZone.None;
        }
        else
        {
            SelectedZone = clickedZone;
        }
    }

    /// <summary>
    /// Sets the slider range from user input. Clamps both values and ensures
    /// lower &lt;= upper.
    /// </summary>
    public void SetRangeFromUser(double lower, double upper)
    {
        if (IsSingleValue)
        {
            // Exact comparison with the current values decides which end the caller moved: with
            // both at 40, (30, 40) sets both to 30, while (40, 50) or (30, 50) sets both to 50.
            bool nearLower = !lower.Equals(LowerValue);
            bool nearUpper = !upper.Equals(UpperValue);
            if (nearLower && !nearUpper)
            {
                upper = lower = Math.Clamp(lower, Minimum, Maximum);
            }
            else
            {
                upper = lower = Math.Clamp(upper, Minimum, Maximum);
            }
        }

        // Upper is clamped to [lower, Maximum], so an upper below lower is raised to it: (60, 40)
        // becomes (60, 60).
        lower = Math.Clamp(lower, Minimum, Maximum);
        upper = Math.Clamp(upper, lower, Maximum);

        _settingBothEnds = true;
        try
        {
            // Writing the end that widens the range first keeps every intermediate pair ordered:
            // [20, 50] to [0, 30] passes through [0, 50], and [20, 50] to [40, 70] through [20,
            // 70].
            if (lower < LowerValue)
            {
                LowerValue = lower;
                UpperValue = upper;
            }
            else
            {
                UpperValue = upper;
                LowerValue = lower;
            }
        }
        finally
        {
            _settingBothEnds = false;
        }

        // One publish for the finished pair, after the guard is released.
        PublishSelectedRange();
    }

    // ── Drag handling ─────────────────────────────────────────────────

    // Drag behavior:
    //   Press on Lower thumb  → move the lower value, clamped between
    //                           Minimum and the current upper value.
    //   Press on Upper thumb  → move the upper value, clamped between
    //                           the current lower value and Maximum.
    //   Press on the track    → translate the entire range by the drag
    //                           delta, clamped at the track's ends, so
    //                           the width is preserved.
    //
    // Each zone derives its delta from the pointer's absolute travel
    // since press, so releasing back to the press position recovers the
    // original values exactly.
    private void HandleDrag(Point currentPosition)
    {
        bool isHorizontal = Orientation == Orientation.Horizontal;

        double length = isHorizontal ? SliderBounds.Width : SliderBounds.Height;
        if (length <= 0)
        {
            return;
        }

        double range = Maximum - Minimum;
        if (range <= 0)
        {
            return;
        }

        // Signed travel along the axis since the press; travel across the axis is ignored.
        double primaryDelta = isHorizontal
            ? currentPosition.X - _dragStartPoint.X
            : currentPosition.Y - _dragStartPoint.Y;

        double trackThickness = Math.Max(ThumbSize - 6, 4);
        double trackOffset = (ThumbSize - trackThickness) / 2;
        double thumbCenter = ThumbSize / 2;
        double lowerTrackStart = ThumbSize + thumbCenter;
        // Unlike UpdateLayout, a usableSpace of zero or less stops here, which also keeps the
        // division below from dividing by zero.
        double usableSpace = length - lowerTrackStart * 2 - trackOffset * 2;
        if (usableSpace <= 0)
        {
            return;
        }

        // Pixels to value units: usableSpace 134, range 100 and 67 px of travel give 50; with fine
        // movement that becomes 50 / 6 ≈ 8.33.
        double valueDelta = primaryDelta / usableSpace * range;

        if (Inverted)
        {
            // In the inverted layout values grow toward the start of the axis, so travel toward
            // the start must raise them.
            valueDelta = -valueDelta;
        }

        // Fine movement scales the logical-value delta — not physical pixels —
        // so the amplification factor stays constant regardless of the
        // control's width.
        if (FineMovementEnabled)
        {
            valueDelta *= FineMovementScale;
        }

        switch (_dragZone)
        {
            case MidiZone.Lower:
            {
                // The lower value moves by valueDelta, clamped between
                // Minimum and the current upper value.
                SetRangeFromUser(
                    Math.Clamp(_dragStartLowerValue + valueDelta, Minimum, UpperValue),
                    UpperValue);
                break;
            }

            case MidiZone.Upper:
            {
                // The upper value moves by valueDelta, clamped between
                // the current lower value and Maximum.
                SetRangeFromUser(
                    LowerValue,
                    Math.Clamp(_dragStartUpperValue + valueDelta, LowerValue, Maximum));
                break;
            }

            case MidiZone.Track:
            {
                // Translate the entire range by valueDelta, preserving the
                // original width. If the translation would pass Minimum or
                // Maximum, pin that end and keep the width.
                double width = _dragStartUpperValue - _dragStartLowerValue;
                // Range [20, 50] has width 30: a delta of −30 gives −10, which is pinned to [0,
                // 30]; with Maximum 100, a delta of +60 gives an upper of 110, which is pinned to
                // [70, 100].
                double newLower = _dragStartLowerValue + valueDelta;
                double newUpper = _dragStartUpperValue + valueDelta;

                if (newLower < Minimum)
                {
                    newLower = Minimum;
                    newUpper = Minimum + width;
                }
                else if (newUpper > Maximum)
                {
                    newUpper = Maximum;
                    newLower = Maximum - width;
                }

                // For a single-value slider both ends arrive equal, so SetRangeFromUser keeps them
                // equal.
                SetRangeFromUser(newLower, newUpper);
                break;
            }
        }
    }

    private void ClearHoverState()
    {
        _hoverZone = MidiZone.None;
        UpdateHoverPseudoClasses();
    }

    private void UpdateOrientationPseudoClasses()
    {
        PseudoClasses.Set(":horizontal", Orientation == Orientation.Horizontal);
        PseudoClasses.Set(":vertical", Orientation == Orientation.Vertical);
    }

    private void UpdateMidiLearnPseudoClasses()
    {
        // Tooltip visibility follows every change of learn mode.
        PseudoClasses.Set(":midilearn", IsMidiLearnActive);
        UpdateMidiTooltipVisibility();
    }

    /// <summary>
    /// Makes the MIDI tooltip content visible only when midilearn mode is active,
    /// and re-sizes it to match the slider panel.
    /// </summary>
    private void UpdateMidiTooltipVisibility()
    {
        // Without a tooltip element in the template, nothing is shown or sized.
        if (_midiTooltipContent != null)
        {
            _midiTooltipContent.IsVisible = IsMidiLearnActive;
            if (IsMidiLearnActive)
            {
                SizeMidiTooltipToPanel();

                // The panel has not been laid out yet: size again once layout has run.
                var panelBounds = _sliderPanel?.Bounds ?? Bounds;
                if (panelBounds.Width == 0 && panelBounds.Height == 0)
                {
                    Dispatcher.UIThread.Post(SizeMidiTooltipToPanel, DispatcherPriority.Loaded);
                }
            }
        }
    }

    private void SizeMidiTooltipToPanel()
    {
        if (_midiTooltipContent == null)
            return;

        var panelBounds = _sliderPanel?.Bounds ?? Bounds;

        if (Orientation == Orientation.Horizontal)
        {
            // Only the axis dimension is set, to the panel's extent or to NaN for automatic sizing
            // while the panel has none; the other dimension is left as it is.
            _midiTooltipContent.Width = panelBounds.Width > 0 ? panelBounds.Width : double.NaN;
        }
        else
        {
            _midiTooltipContent.Height = panelBounds.Height > 0 ? panelBounds.Height : double.NaN;
        }
    }

    private void UpdateSelectionPseudoClasses()
    {
        // SelectedZone holds one value, so at most one of the three selection pseudo-classes is
        // set.
        PseudoClasses.Set(":lowerselected", SelectedZone == MidiZone.Lower);
        PseudoClasses.Set(":trackselected", SelectedZone == MidiZone.Track);
        PseudoClasses.Set(":upperselected", SelectedZone == MidiZone.Upper);
    }

    private void UpdateHoverPseudoClasses()
    {
        // Mirrors the selection pseudo-classes for the zone under the pointer; all three are
        // cleared when _hoverZone is None.
        PseudoClasses.Set(":lowerhover", _hoverZone == MidiZone.Lower);
        PseudoClasses.Set(":trackhover", _hoverZone == MidiZone.Track);
        PseudoClasses.Set(":upperhover", _hoverZone == MidiZone.Upper);
    }

    private void OnVisualTreeAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        Dispatcher.UIThread.Post(() => UpdateLayout(), DispatcherPriority.Loaded);
    }
}
