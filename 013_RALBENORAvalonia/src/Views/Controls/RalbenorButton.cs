/*
 * Implements a templated button whose activation runs an ICommand and raises a Click event. It can
 * also flip a toggle state, or, in MIDI learn mode, flip a selection flag instead of clicking.
 * Pointer press and release handlers decide when to activate based on ClickMode, and Activate
 * routes either to the selection path or to ExecuteClick. Most properties are turned into
 * pseudo-classes in OnPropertyChanged, so the control template can style by state. Computed
 * properties for text visibility, icon visibility and the state-dependent SVG icon are
 * re-announced by hand whenever one of their inputs changes. Command availability is cached in a
 * field and folded into IsEnabledCore.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Avalonia.Assets.Icons;
using Projektanker.Icons.Avalonia;

namespace RALBENOR.Avalonia.Views.Controls;

/// <summary>
/// Takes part in compacting through ICompactable. When compacted, ShowText becomes false, and
/// CompactSaving reports how much width that frees.
/// </summary>
public class RalbenorButton : TemplatedControl, ICompactable
{
    #region Command

    /// <summary>
    /// A direct property backed by _command. Its CanExecuteChanged subscription is managed by
    /// OnPropertyChanged and the logical-tree attach and detach overrides, so the handler is hooked
    /// only while the button sits in a logical tree.
    /// </summary>
    public static readonly DirectProperty<RalbenorButton, ICommand?> CommandProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, ICommand?>(nameof(Command),
            o => o.Command, (o, v) => o.Command = v);

    private ICommand? _command;
    /// <summary>
    /// Cached result of the last CanExecute call, written only by UpdateCommandCanExecute. It
    /// starts true, so a button with no command begins enabled.
    /// </summary>
    private bool _commandCanExecute = true;

    public ICommand? Command
    {
        get => _command;
        set => SetAndRaise(CommandProperty, ref _command, value);
    }

    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<RalbenorButton, object?>(nameof(CommandParameter));

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    /// <summary>
    /// Folding the cached CanExecute result in here makes IsEffectivelyEnabled false while the
    /// command cannot run. That blocks the pointer handlers and ExecuteMidiTrigger without touching
    /// IsEnabled itself.
    /// </summary>
    protected override bool IsEnabledCore => base.IsEnabledCore && _commandCanExecute;

    protected override void OnAttachedToLogicalTree(global::Avalonia.LogicalTree.LogicalTreeAttachmentEventArgs e)
    {
        base.OnAttachedToLogicalTree(e);

        // Subscribing on attach and unsubscribing on detach stops a long-lived command from
        // keeping this button reachable through its event after the button leaves the tree. The
        // refresh afterwards picks up any CanExecute change that happened while the button was
        // detached.
        if (Command is not null)
            Command.CanExecuteChanged += OnCanExecuteChanged;

        UpdateCommandCanExecute();
    }

    protected override void OnDetachedFromLogicalTree(global::Avalonia.LogicalTree.LogicalTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromLogicalTree(e);

        if (Command is not null)
            Command.CanExecuteChanged -= OnCanExecuteChanged;
    }

    /// <summary>
    /// CanExecuteChanged may be raised on any thread. On the UI thread the check runs inline;
    /// otherwise it is posted there, because UpdateIsEffectivelyEnabled touches UI state.
    /// </summary>
    private void OnCanExecuteChanged(object? sender, EventArgs e)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            UpdateCommandCanExecute();
        }
        else
        {
            Dispatcher.UIThread.Post(UpdateCommandCanExecute);
        }
    }

    private void UpdateCommandCanExecute()
    {
        // A missing command counts as executable. UpdateIsEffectivelyEnabled runs only when the
        // answer flips, for example from true to false, so repeated notifications with the same
        // answer cost one CanExecute call each and nothing more.
        var canExecute = Command is null || Command.CanExecute(CommandParameter);
        if (canExecute != _commandCanExecute)
        {
            _commandCanExecute = canExecute;
            UpdateIsEffectivelyEnabled();
        }
    }

    #endregion

    #region Click mode

    /// <summary>
    /// The default Press fires on mouse-down. Release waits for a mouse-up that lands inside the
    /// control's own bounds.
    /// </summary>
    public static readonly StyledProperty<ClickMode> ClickModeProperty =
        AvaloniaProperty.Register<RalbenorButton, ClickMode>(nameof(ClickMode), ClickMode.Press);

    public ClickMode ClickMode
    {
        get => GetValue(ClickModeProperty);
        set => SetValue(ClickModeProperty, value);
    }

    /// <summary>
    /// Set by a left-button press that passed the enabled check, and cleared on every release and
    /// on capture loss. It lets OnPointerReleased ignore releases whose press did not start on this
    /// button. The class never requests pointer capture itself, so this flag alone carries that
    /// meaning.
    /// </summary>
    private bool _pointerCaptured;

    #endregion

    #region Style / Mode / ToggleState

    /// <summary>
    /// Each of the four handled Style values switches on exactly one of the :default, :action,
    /// :tile and :ghost pseudo-classes.
    /// </summary>
    public static readonly StyledProperty<RalbenorButtonStyle> StyleProperty =
        AvaloniaProperty.Register<RalbenorButton, RalbenorButtonStyle>(nameof(Style), RalbenorButtonStyle.Default);

    public RalbenorButtonStyle Style
    {
        get => GetValue(StyleProperty);
        set => SetValue(StyleProperty, value);
    }

    public static readonly StyledProperty<RalbenorButtonMode> ModeProperty =
        AvaloniaProperty.Register<RalbenorButton, RalbenorButtonMode>(nameof(Mode), RalbenorButtonMode.Button);

    public RalbenorButtonMode Mode
    {
        get => GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    /// <summary>
    /// Setting ToggleState directly does not change IsToggled. Only the other direction is wired,
    /// through the IsToggled setter and OnPropertyChanged.
    /// </summary>
    public static readonly StyledProperty<RalbenorToggleState> ToggleStateProperty =
        AvaloniaProperty.Register<RalbenorButton, RalbenorToggleState>(nameof(ToggleState),
            RalbenorToggleState.Enabled);

    public RalbenorToggleState ToggleState
    {
        get => GetValue(ToggleStateProperty);
        set => SetValue(ToggleStateProperty, value);
    }

    public static readonly DirectProperty<RalbenorButton, bool> IsToggledProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, bool>(nameof(IsToggled),
            o => o.IsToggled, (o, v) => o.IsToggled = v);

    private bool _isToggled;

    /// <summary>
    /// When true (default), the button visually toggles between Active/Enabled on each activation.
    /// Set to false for stateless toggle actions (e.g. Preview) that only execute Command without flipping state.
    /// </summary>
    public static readonly StyledProperty<bool> ToggleOnClickProperty =
        AvaloniaProperty.Register<RalbenorButton, bool>(nameof(ToggleOnClick), true);

    public bool ToggleOnClick
    {
        get => GetValue(ToggleOnClickProperty);
        set => SetValue(ToggleOnClickProperty, value);
    }

    public bool IsToggled
    {
        get => _isToggled;
        set
        {
            // SetAndRaise returns true only when the value really changes, so ToggleState is
            // written only when IsToggled flips. The extra comparison skips the SetValue when
            // ToggleState already holds the matching value, for instance Active set directly just
            // before.
            if (SetAndRaise(IsToggledProperty, ref _isToggled, value))
            {
                var newState = value ? RalbenorToggleState.Active : RalbenorToggleState.Enabled;
                if (ToggleState != newState)
                    SetValue(ToggleStateProperty, newState);
            }
        }
    }

    #endregion

    #region Selected

    public static readonly DirectProperty<RalbenorButton, bool> IsSelectedProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, bool>(nameof(IsSelected),
            o => o.IsSelected, (o, v) => o.IsSelected = v);

    private bool _isSelected;

    /// <summary>
    /// Activate flips this flag while the button is in MIDI learn mode. OnPropertyChanged clears it
    /// whenever learn mode ends.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetAndRaise(IsSelectedProperty, ref _isSelected, value);
    }

    #endregion

    #region MIDI Learn

    /// <summary>
    /// On its own this does nothing. Learn behaviour needs CanMidiLearn as well, as combined in
    /// IsInMidiLearnMode.
    /// </summary>
    public static readonly DirectProperty<RalbenorButton, bool> MidiLearnProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, bool>(
            nameof(MidiLearn), o => o.MidiLearn, (o, v) => o.MidiLearn = v);

    private bool _midiLearn;

    public bool MidiLearn
    {
        get => _midiLearn;
        set => SetAndRaise(MidiLearnProperty, ref _midiLearn, value);
    }

    public static readonly StyledProperty<bool> CanMidiLearnProperty =
        AvaloniaProperty.Register<RalbenorButton, bool>(nameof(CanMidiLearn));

    /// <summary>
    /// Is only true when the button should respond to Midi Learn mode.
    /// </summary>
    public bool CanMidiLearn
    {
        get => GetValue(CanMidiLearnProperty);
        set => SetValue(CanMidiLearnProperty, value);
    }

    public static readonly StyledProperty<string> TargetNameProperty =
        AvaloniaProperty.Register<RalbenorButton, string>(nameof(TargetName), string.Empty);

    /// <summary>
    /// Used for MIDI learn. Has to be set to the instrument_parameter name
    /// </summary>
    public string TargetName
    {
        get => GetValue(TargetNameProperty);
        set => SetValue(TargetNameProperty, value);
    }

    public static readonly StyledProperty<AutomationScope> AutomationScopeProperty =
    AvaloniaProperty.Register<RalbenorButton, AutomationScope>(nameof(AutomationScope));

    public AutomationScope AutomationScope
    {
        get => GetValue(AutomationScopeProperty);
        set => SetValue(AutomationScopeProperty, value);
    }

    /// <summary>
    /// Both flags must be true. A button with CanMidiLearn false ignores a true MidiLearn and keeps
    /// clicking normally.
    /// </summary>
    public bool IsInMidiLearnMode => MidiLearn && CanMidiLearn;

    /// <summary>
    /// Read-only from outside: it has no public setter and changes only through
    /// RefreshMidiControlName.
    /// </summary>
    public static readonly DirectProperty<RalbenorButton, string> MidiControlNameProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, string>(
            nameof(MidiControlName), o => o.MidiControlName);

    private string _midiControlName = string.Empty;

    public string MidiControlName
    {
        get => _midiControlName;
        private set => SetAndRaise(MidiControlNameProperty, ref _midiControlName, value);
    }

    public static readonly DirectProperty<RalbenorButton, bool> IsMidiTooltipVisibleProperty =
    AvaloniaProperty.RegisterDirect<RalbenorButton, bool>(
        nameof(IsMidiTooltipVisible), o => o.IsMidiTooltipVisible);

    private bool _isMidiTooltipVisible;

    /// <summary>
    /// Mirrors IsInMidiLearnMode as a property that raises change notifications, which the plain
    /// computed IsInMidiLearnMode does not. OnPropertyChanged refreshes it whenever either learn
    /// flag changes.
    /// </summary>
    public bool IsMidiTooltipVisible
    {
        get => _isMidiTooltipVisible;
        private set => SetAndRaise(IsMidiTooltipVisibleProperty, ref _isMidiTooltipVisible, value);
    }

    private void UpdateMidiTooltipState()
    {
        IsMidiTooltipVisible = IsInMidiLearnMode;
    }

    /// <summary>
    /// The text comes from MidiUtils, with the second argument fixed to true. Nothing in this class
    /// watches the mapping, so callers must call this again each time the mapping changes.
    /// </summary>
    public void RefreshMidiControlName(MidiMappingData midiMapping)
    {
        MidiControlName = MidiUtils.GetMidiControlName(midiMapping, true);
    }

    #endregion

    #region Spinning

    /// <summary>
    /// Within this class it only drives the :spinning pseudo-class.
    /// </summary>
    public static readonly StyledProperty<bool> IsSpinningProperty =
        AvaloniaProperty.Register<RalbenorButton, bool>(nameof(IsSpinning));

    public bool IsSpinning
    {
        get => GetValue(IsSpinningProperty);
        set => SetValue(IsSpinningProperty, value);
    }

    #endregion

    #region Text, Compacting...
    /// <summary>
    /// The text contents of the button.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty = TextBlock.TextProperty.AddOwner<RalbenorButton>();

    /// <summary>
    /// The text contents of the button.
    /// </summary>
    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Compacting hides the text through ShowText. The leading and trailing icon flags do not
    /// depend on it.
    /// </summary>
    public static readonly StyledProperty<bool> IsCompactProperty = AvaloniaProperty.Register<RalbenorButton, bool>(nameof(IsCompact));

    public bool IsCompact
    {
        get => GetValue(IsCompactProperty);
        set => SetValue(IsCompactProperty, value);
    }

    public static readonly DirectProperty<RalbenorButton, bool> ShowTextProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, bool>(nameof(ShowText), o => o.ShowText);

    /// <summary>
    /// For example, Text "Play" with IsCompact false gives true, while the same text with IsCompact
    /// true, or an empty Text, gives false. The notification is raised by hand in
    /// OnPropertyChanged.
    /// </summary>
    public bool ShowText => !IsCompact && !string.IsNullOrEmpty(Text);

    /// <summary>
    /// Forwards to the styled IsCompact, so compacting from outside goes through the property
    /// system and triggers the ShowText update.
    /// </summary>
    bool ICompactable.IsCompact
    {

        get => IsCompact;

        set => IsCompact = value;

    }

    double ICompactable.CompactSaving
    {
        get
        {
            // Returns 0 unless both Text and Icon are non-empty, so only a button that keeps a
            // font icon after losing its text reports a saving. SvgIcon and SvgSource are not
            // considered here.
            if (string.IsNullOrEmpty(Text) || string.IsNullOrEmpty(Icon))
                return 0;

            // The text is measured with the button's own font settings; the brush has no effect on
            // width. The result is text width plus Spacing: 40 px of text with the default Spacing
            // of 6 gives 46.
            var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

            var formattedText = new FormattedText(Text,
                                                  System.Globalization.CultureInfo.CurrentUICulture,
                                                  FlowDirection.LeftToRight,
                                                  typeface,
                                                  FontSize,
                                                  Brushes.Black);

            return formattedText.Width + Spacing;
        }
    }

    public static readonly StyledProperty<TextDecorationCollection?> TextDecorationsProperty =
        TextBlock.TextDecorationsProperty.AddOwner<RalbenorButton>();

    /// <summary>
    /// The text decorations of the button's text.
    /// </summary>
    public TextDecorationCollection? TextDecorations
    {
        get => GetValue(TextDecorationsProperty);
        set => SetValue(TextDecorationsProperty, value);
    }

    /// <summary>
    /// AddOwner reuses ContentControl's existing property instead of registering a new one, so the
    /// same property identity and its metadata apply on this control.
    /// </summary>
    public new static readonly StyledProperty<HorizontalAlignment> HorizontalContentAlignmentProperty =
        ContentControl.HorizontalContentAlignmentProperty.AddOwner<RalbenorButton>();

    public new HorizontalAlignment HorizontalContentAlignment
    {
        get => GetValue(HorizontalContentAlignmentProperty);
        set => SetValue(HorizontalContentAlignmentProperty, value);
    }

    public new static readonly StyledProperty<VerticalAlignment> VerticalContentAlignmentProperty =
        ContentControl.VerticalContentAlignmentProperty.AddOwner<RalbenorButton>();

    public new VerticalAlignment VerticalContentAlignment
    {
        get => GetValue(VerticalContentAlignmentProperty);
        set => SetValue(VerticalContentAlignmentProperty, value);
    }

    public new static readonly StyledProperty<CornerRadius> CornerRadiusProperty =
       Border.CornerRadiusProperty.AddOwner<RalbenorButton>();

    public new CornerRadius CornerRadius
    {
        get => GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>
    /// The gap between icon and text. It is also counted in CompactSaving, and it is registered
    /// with AffectsMeasure, so a change triggers a new layout pass.
    /// </summary>
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<RalbenorButton, double>(nameof(Spacing), 6.0);

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }
    #endregion

    #region Icon

    /// <summary>
    /// Whether this string is empty decides ShowLeadingIcon, ShowTrailingIcon and whether
    /// CompactSaving can be non-zero.
    /// </summary>
    public static readonly DirectProperty<RalbenorButton, string?> IconProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, string?>(nameof(Icon),
            o => o.Icon, (o, v) => o.Icon = v);

    private string? _icon;

    public string? Icon
    {
        get => _icon;
        set => SetAndRaise(IconProperty, ref _icon, value);
    }

    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<RalbenorButton, double>(nameof(IconSize), 18);

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    /// <summary>
    /// When left null, ApplyIconForeground uses Foreground instead.
    /// </summary>
    public static readonly StyledProperty<IBrush?> IconForegroundProperty =
        AvaloniaProperty.Register<RalbenorButton, IBrush?>(nameof(IconForeground));

    public IBrush? IconForeground
    {
        get => GetValue(IconForegroundProperty);
        set => SetValue(IconForegroundProperty, value);
    }

    #endregion

    #region SVG Icons (State-Dependent)

    /// <summary>
    /// IconType.None marks an unset slot. The three state-specific slots fall back to SvgIcon while
    /// they hold None.
    /// </summary>
    public static readonly StyledProperty<IconType> SvgIconProperty =
        AvaloniaProperty.Register<RalbenorButton, IconType>(nameof(SvgIcon), IconType.None);

    public static readonly StyledProperty<IconType> SvgIconActiveProperty =
        AvaloniaProperty.Register<RalbenorButton, IconType>(nameof(SvgIconActive), IconType.None);

    public static readonly StyledProperty<IconType> SvgIconEnabledProperty =
        AvaloniaProperty.Register<RalbenorButton, IconType>(nameof(SvgIconEnabled), IconType.None);

    public static readonly StyledProperty<IconType> SvgIconDisabledProperty =
        AvaloniaProperty.Register<RalbenorButton, IconType>(nameof(SvgIconDisabled), IconType.None);

    /// <summary>
    /// Inline IconType for the default state (Enabled/no toggle state).
    /// </summary>
    public IconType SvgIcon
    {
        get => GetValue(SvgIconProperty);
        set => SetValue(SvgIconProperty, value);
    }

    /// <summary>
    /// Inline IconType for Active state in toggle mode.
    /// </summary>
    public IconType SvgIconActive
    {
        get => GetValue(SvgIconActiveProperty);
        set => SetValue(SvgIconActiveProperty, value);
    }

    /// <summary>
    /// Inline IconType for Enabled state in toggle mode.
    /// </summary>
    public IconType SvgIconEnabled
    {
        get => GetValue(SvgIconEnabledProperty);
        set => SetValue(SvgIconEnabledProperty, value);
    }

    /// <summary>
    /// Inline IconType for Disabled state in toggle mode.
    /// </summary>
    public IconType SvgIconDisabled
    {
        get => GetValue(SvgIconDisabledProperty);
        set => SetValue(SvgIconDisabledProperty, value);
    }

    #endregion

    #region SVG Path (URI Alternative)

    public static readonly StyledProperty<string?> SvgSourceProperty =
        AvaloniaProperty.Register<RalbenorButton, string?>(nameof(SvgSource));

    public static readonly StyledProperty<string?> SvgSourceActiveProperty =
        AvaloniaProperty.Register<RalbenorButton, string?>(nameof(SvgSourceActive));

    /// <summary>
    /// SVG icon source URI.
    /// </summary>
    public string? SvgSource
    {
        get => GetValue(SvgSourceProperty);
        set => SetValue(SvgSourceProperty, value);
    }

    /// <summary>
    /// SVG source for Active state in toggle mode.
    /// </summary>
    public string? SvgSourceActive
    {
        get => GetValue(SvgSourceActiveProperty);
        set => SetValue(SvgSourceActiveProperty, value);
    }

    #endregion

    #region Icon Position

    public static readonly StyledProperty<bool> IconOnRightProperty =
        AvaloniaProperty.Register<RalbenorButton, bool>(nameof(IconOnRight), false);

    public bool IconOnRight
    {
        get => GetValue(IconOnRightProperty);
        set => SetValue(IconOnRightProperty, value);
    }

    public static readonly DirectProperty<RalbenorButton, bool> ShowLeadingIconProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, bool>(nameof(ShowLeadingIcon), o => o.ShowLeadingIcon);

    /// <summary>
    /// For any given IconOnRight, at most one of the two flags is true, and both are false when
    /// Icon is empty. Both are re-raised by hand when Icon or IconOnRight changes.
    /// </summary>
    public bool ShowLeadingIcon => !IconOnRight && !string.IsNullOrEmpty(Icon);

    public static readonly DirectProperty<RalbenorButton, bool> ShowTrailingIconProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, bool>(nameof(ShowTrailingIcon), o => o.ShowTrailingIcon);

    public bool ShowTrailingIcon => IconOnRight && !string.IsNullOrEmpty(Icon);

    #endregion

    #region Effective SVG (computed from ToggleState)

    /// <summary>
    /// Effective icon geometry for the current state.
    /// In toggle mode, maps state to SvgIconActive/Enabled/Disabled, falling back to SvgIcon.
    /// </summary>
    public static readonly DirectProperty<RalbenorButton, string?> EffectiveSvgGeometryProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, string?>(nameof(EffectiveSvgGeometry),
            o => o.EffectiveSvgGeometry);

    /// <summary>
    /// Example: Mode Toggle, ToggleState Active, SvgIconActive None and SvgIcon set gives SvgIcon's
    /// geometry. Outside toggle mode the state slots are ignored and SvgIcon is used directly.
    /// </summary>
    public string? EffectiveSvgGeometry
    {
        get
        {
            if (Mode == RalbenorButtonMode.Toggle)
            {
                var icon = ToggleState switch
                {
                    RalbenorToggleState.Active => SvgIconActive != IconType.None ? SvgIconActive : SvgIcon,
                    RalbenorToggleState.Enabled => SvgIconEnabled != IconType.None ? SvgIconEnabled : SvgIcon,
                    RalbenorToggleState.Disabled => SvgIconDisabled != IconType.None ? SvgIconDisabled : SvgIcon,
                    _ => SvgIcon
                };
                return icon.GetGeometry();
            }
            return SvgIcon.GetGeometry();
        }
    }

    public static readonly DirectProperty<RalbenorButton, string?> EffectiveSvgSourceProperty =
        AvaloniaProperty.RegisterDirect<RalbenorButton, string?>(nameof(EffectiveSvgSource),
            o => o.EffectiveSvgSource);

    /// <summary>
    /// Effective SVG source file URI for the current state.
    /// Falls back to SvgSource. In toggle mode, Active state uses SvgSourceActive if set.
    /// </summary>
    public string? EffectiveSvgSource
    {
        // Only the Active state has an alternate source. Enabled and Disabled in toggle mode, and
        // every state outside toggle mode, use SvgSource. An empty SvgSourceActive counts as
        // unset.
        get
        {
            if (Mode == RalbenorButtonMode.Toggle && ToggleState == RalbenorToggleState.Active &&
                !string.IsNullOrEmpty(SvgSourceActive))
                return SvgSourceActive;
            return SvgSource;
        }
    }

    public static readonly StyledProperty<double> SvgWidthProperty =
        AvaloniaProperty.Register<RalbenorButton, double>(nameof(SvgWidth), 24);

    public double SvgWidth
    {
        get => GetValue(SvgWidthProperty);
        set => SetValue(SvgWidthProperty, value);
    }

    public static readonly StyledProperty<double> SvgHeightProperty =
        AvaloniaProperty.Register<RalbenorButton, double>(nameof(SvgHeight), 24);

    public double SvgHeight
    {
        get => GetValue(SvgHeightProperty);
        set => SetValue(SvgHeightProperty, value);
    }

    #endregion

    /// <summary>
    /// Raised when the user clicks the button and are not in MIDI Learn Mode.
    /// </summary>
    public event EventHandler<RoutedEventArgs>? Click;

    private Border? _rootBorder;
    /// <summary>
    /// Template parts looked up in OnApplyTemplate. They stay null when the template lacks them,
    /// which ApplyIconForeground tolerates.
    /// </summary>
    private Projektanker.Icons.Avalonia.Icon? _faIcon;
    private Projektanker.Icons.Avalonia.Icon? _faIconTrailing;

    static RalbenorButton()
    {
        // Changes to these properties invalidate rendering. AffectsMeasure below re-runs layout
        // only for properties that change size.
        AffectsRender<RalbenorButton>(
            BackgroundProperty, BorderBrushProperty, BorderThicknessProperty, ForegroundProperty,
            TextDecorationsProperty, CornerRadiusProperty,
            HorizontalContentAlignmentProperty, VerticalContentAlignmentProperty,
            StyleProperty, ModeProperty, ToggleStateProperty, IsToggledProperty,
            IconProperty, IconSizeProperty, IconForegroundProperty,
            SvgIconProperty, SvgIconActiveProperty, SvgIconEnabledProperty, SvgIconDisabledProperty,
            SvgSourceProperty, SvgSourceActiveProperty, SvgWidthProperty, SvgHeightProperty,
            MidiLearnProperty, CanMidiLearnProperty, IsSelectedProperty);

        AffectsMeasure<RalbenorButton>(BorderThicknessProperty, PaddingProperty, SpacingProperty);

        // The computed SVG properties have no backing storage, so each input's class handler
        // raises their notification by hand. The old value is passed as null because the previous
        // result is not kept. A ToggleState change feeds both computed properties.
        SvgIconProperty.Changed.AddClassHandler<RalbenorButton>((btn, _) =>
            btn.RaisePropertyChanged(EffectiveSvgGeometryProperty, null, btn.EffectiveSvgGeometry));
        SvgIconActiveProperty.Changed.AddClassHandler<RalbenorButton>((btn, _) =>
            btn.RaisePropertyChanged(EffectiveSvgGeometryProperty, null, btn.EffectiveSvgGeometry));
        SvgIconEnabledProperty.Changed.AddClassHandler<RalbenorButton>((btn, _) =>
            btn.RaisePropertyChanged(EffectiveSvgGeometryProperty, null, btn.EffectiveSvgGeometry));
        SvgIconDisabledProperty.Changed.AddClassHandler<RalbenorButton>((btn, _) =>
            btn.RaisePropertyChanged(EffectiveSvgGeometryProperty, null, btn.EffectiveSvgGeometry));
        ToggleStateProperty.Changed.AddClassHandler<RalbenorButton>((btn, _) =>
        {
            btn.RaisePropertyChanged(EffectiveSvgGeometryProperty, null, btn.EffectiveSvgGeometry);
            btn.RaisePropertyChanged(EffectiveSvgSourceProperty, null, btn.EffectiveSvgSource);
        });
        SvgSourceProperty.Changed.AddClassHandler<RalbenorButton>((btn, _) =>
            btn.RaisePropertyChanged(EffectiveSvgSourceProperty, null, btn.EffectiveSvgSource));
        SvgSourceActiveProperty.Changed.AddClassHandler<RalbenorButton>((btn, _) =>
            btn.RaisePropertyChanged(EffectiveSvgSourceProperty, null, btn.EffectiveSvgSource));
        ModeProperty.Changed.AddClassHandler<RalbenorButton>((btn, _) =>
            btn.RaisePropertyChanged(EffectiveSvgSourceProperty, null, btn.EffectiveSvgSource));
    }

    public RalbenorButton()
    {
        // OnPropertyChanged does not run for default values, so these calls make a fresh button
        // carry :default and :enabled, with :toggle, :midilearn, :selected and :spinning off,
        // before any property is assigned.
        SetPseudoClasses(GetValue(StyleProperty));
        SetPseudoClasses(GetValue(ModeProperty));
        SetPseudoClasses(GetValue(ToggleStateProperty));
        SetMidiLearnPseudoClasses();
        SetSelectedPseudoClasses();
        SetSpinningPseudoClass();
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Find returns null for parts a template does not define. The foreground is applied right
        // away because Foreground or IconForeground may have been set before the template existed.
        _rootBorder = e.NameScope.Find<Border>("PART_RootBorder");
        _faIcon = e.NameScope.Find<Projektanker.Icons.Avalonia.Icon>("PART_FaIcon");
        _faIconTrailing = e.NameScope.Find<Projektanker.Icons.Avalonia.Icon>("PART_FaIconTrailing");
        ApplyIconForeground();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        // This also covers a command whose cached CanExecute is false, through IsEnabledCore.
        if (!IsEffectivelyEnabled)
            return;

        var point = e.GetCurrentPoint(this);
        // Other mouse buttons neither activate nor arm the release path.
        if (!point.Properties.IsLeftButtonPressed)
            return;

        _pointerCaptured = true;

        // In learn mode the press always activates, whatever ClickMode says. OnPointerReleased
        // excludes learn mode, so a Release-mode button does not fire again on mouse-up. Example:
        // ClickMode Release in learn mode, where the press flips IsSelected and the release does
        // nothing.
        if (IsInMidiLearnMode || ClickMode == ClickMode.Press)
        {
            Activate();
            e.Handled = true;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_pointerCaptured && ClickMode == ClickMode.Release
            && !IsInMidiLearnMode && IsEffectivelyEnabled)
        {
            var point = e.GetCurrentPoint(this);
            // A release outside the bounds cancels the click, which lets the user back out by
            // dragging away. Position is relative to this control, while Bounds is in parent
            // coordinates, so the test uses the control's own size placed at the origin.
            if (new Rect(Bounds.Size).Contains(point.Position))
            {
                Activate();
                e.Handled = true;
            }
        }

        // Cleared whether or not the click fired, so the next release needs a fresh press on this
        // button.
        _pointerCaptured = false;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture cancels a pending Release-mode click, because the following release finds
        // the flag cleared.
        _pointerCaptured = false;
    }

    /// <summary>
    /// Handles the user input for the button (click, tap, mouse press).
    /// </summary>
    internal void Activate()
    {
        // In learn mode the button is selected or deselected for mapping. No toggle, command or
        // Click happens.
        if (IsInMidiLearnMode)
        {
            IsSelected = !IsSelected;
            return;
        }

        ExecuteClick();
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new RALBENOR.Avalonia.Automation.RalbenorButtonAutomationPeer(this);
    }

    private void ExecuteClick()
    {
        // Toggling first means the Command and the Click handlers already see the new IsToggled
        // and ToggleState. CanExecute is asked again at click time, since the cached value can lag
        // while its update is still posted to the UI thread.
        ToggleOnActivation();

        if (Command is null || Command.CanExecute(CommandParameter))
            Command?.Execute(CommandParameter);

        // Click is a plain CLR event. Its RoutedEventArgs carries no RoutedEvent, and nothing
        // travels through the element tree.
        Click?.Invoke(this, new RoutedEventArgs());
    }

    private void ToggleOnActivation()
    {
        // With ToggleOnClick false, or outside toggle mode, the state is left alone and only the
        // command and Click run.
        if (Mode == RalbenorButtonMode.Toggle && ToggleOnClick)
            IsToggled = !IsToggled;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == CommandProperty)
        {
            // The handler is swapped only while attached. When detached, OnAttachedToLogicalTree
            // later subscribes whatever command is current, so subscribing here as well would hook
            // the handler twice.
            if (((global::Avalonia.LogicalTree.ILogical)this).IsAttachedToLogicalTree)
            {
                if (change.OldValue is ICommand oldCommand)
                    oldCommand.CanExecuteChanged -= OnCanExecuteChanged;
                if (change.NewValue is ICommand newCommand)
                    newCommand.CanExecuteChanged += OnCanExecuteChanged;
            }

            // The refresh runs even when detached, so IsEnabledCore reflects a new command or
            // parameter at once. CanExecute depends on the parameter, which is why a parameter
            // change refreshes too.
            UpdateCommandCanExecute();
        }
        else if (change.Property == CommandParameterProperty)
        {
            UpdateCommandCanExecute();
        }

        if (change.Property == IconProperty || change.Property == IconOnRightProperty)
        {
            // False stands in for the old value because these computed flags keep no previous
            // value.
            RaisePropertyChanged(ShowLeadingIconProperty, false, ShowLeadingIcon);
            RaisePropertyChanged(ShowTrailingIconProperty, false, ShowTrailingIcon);
        }

        if (change.Property == TextProperty || change.Property == IsCompactProperty)
        {
            RaisePropertyChanged(ShowTextProperty, false, ShowText);
        }

        if (change.Property == StyleProperty)
        {
            SetPseudoClasses(change.GetNewValue<RalbenorButtonStyle>());
        }
        else if (change.Property == ModeProperty)
        {
            SetPseudoClasses(change.GetNewValue<RalbenorButtonMode>());
        }
        else if (change.Property == ToggleStateProperty)
        {
            SetPseudoClasses(change.GetNewValue<RalbenorToggleState>());
        }
        else if (change.Property == IsToggledProperty)
        {
            ToggleState = change.GetNewValue<bool>()
                ? RalbenorToggleState.Active
                : RalbenorToggleState.Enabled;
        }
        else if (change.Property == MidiLearnProperty || change.Property == CanMidiLearnProperty)
        {
            // Leaving learn mode through either flag drops any selection, so the button does not
            // stay marked selected during normal use.
            if (!IsInMidiLearnMode)
                IsSelected = false;
            SetMidiLearnPseudoClasses();
            UpdateMidiTooltipState();
        }
        else if (change.Property == IsSelectedProperty)
        {
            SetSelectedPseudoClasses();
        }
        else if (change.Property == IsSpinningProperty)
        {
            SetSpinningPseudoClass();
        }
        else if (change.Property == IconForegroundProperty || change.Property == ForegroundProperty)
        {
            ApplyIconForeground();
        }
    }

    private void ApplyIconForeground()
    {
        // IconForeground wins when set; otherwise the icons follow the button's Foreground. This
        // is re-applied when either brush changes and after each template is applied.
        var foreground = IconForeground ?? Foreground;
        if (_faIcon is not null) _faIcon.Foreground = foreground;
        if (_faIconTrailing is not null) _faIconTrailing.Foreground = foreground;
    }

    private void SetPseudoClasses(RalbenorToggleState toggleState)
    {
        // Exactly one of these three pseudo-classes is on for each of the three handled states.
        PseudoClasses.Set(":active", toggleState == RalbenorToggleState.Active);
        PseudoClasses.Set(":enabled", toggleState == RalbenorToggleState.Enabled);
        PseudoClasses.Set(":disabled", toggleState == RalbenorToggleState.Disabled);
    }

    private void SetPseudoClasses(RalbenorButtonMode mode)
    {
        PseudoClasses.Set(":toggle", mode == RalbenorButtonMode.Toggle);
    }

    private void SetPseudoClasses(RalbenorButtonStyle style)
    {
        PseudoClasses.Set(":default", style == RalbenorButtonStyle.Default);
        PseudoClasses.Set(":action", style == RalbenorButtonStyle.Action);
        PseudoClasses.Set(":tile", style == RalbenorButtonStyle.Tile);
        PseudoClasses.Set(":ghost", style == RalbenorButtonStyle.Ghost);
    }

    private void SetMidiLearnPseudoClasses()
    {
        PseudoClasses.Set(":midilearn", IsInMidiLearnMode);
    }

    private void SetSelectedPseudoClasses()
    {
        PseudoClasses.Set(":selected", IsSelected);
    }

    private void SetSpinningPseudoClass()
    {
        PseudoClasses.Set(":spinning", IsSpinning);
    }

    #region Public methods

    /// <summary>
    /// Does nothing outside toggle mode. Unlike ExecuteClick, it ignores ToggleOnClick and runs
    /// neither the command nor Click.
    /// </summary>
    public void Toggle()
    {
        if (Mode == RalbenorButtonMode.Toggle)
        {
            IsToggled = !IsToggled;
        }
    }

    /// <summary>
    /// Same mode rule as Toggle. Passing the current value changes nothing, because SetAndRaise
    /// sees no difference.
    /// </summary>
    public void SetToggleState(bool isToggled)
    {
        if (Mode == RalbenorButtonMode.Toggle)
        {
            IsToggled = isToggled;
        }
    }

    /// <summary>
    /// Called for a button that is for a MIDI controller.
    /// Executes the button without checking CanExecute.
    /// </summary>
    public void ExecuteMidiTrigger()
    {
        // It skips the live CanExecute call that ExecuteClick makes, but still returns early when
        // IsEffectivelyEnabled is false, and that includes the cached CanExecute result. It does
        // not look at MIDI learn mode, so it executes instead of flipping the selection.
        if (!IsEffectivelyEnabled)
            return;

        ToggleOnActivation();

        Command?.Execute(CommandParameter);
        Click?.Invoke(this, new RoutedEventArgs());
    }

    #endregion
}
