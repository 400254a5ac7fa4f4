/*
 * Implements a collapsible group panel whose header strip carries a title, an optional chevron, a
 * row of header buttons, an inline rename box and an optional bottom-edge resize. OnApplyTemplate
 * looks up the named template parts, and the static class handlers and OnPropertyChanged push
 * later property changes onto those parts. Pointer handling climbs the Parent chain from the
 * pressed control and sorts the press by control name into chevron, header button, header text or
 * drag handle; a chevron toggle is armed on press and only applied on release. The HeaderButtons
 * collection is shared with the host, and the group adds or removes its own dock-close and help
 * buttons in it as IsDockable and HelpTopicId change. The color dropdown and the help tutorial are
 * popups created on demand, and opening either one first closes both.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RALBENOR.ViewModels;
using RALBENOR.ViewModels.Show;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Avalonia.Localization;
using RALBENOR.Avalonia.Views.Controls;

namespace RALBENOR.Avalonia.Views;

public partial class RalbenorInteractiveGroup : HeaderedContentControl, IHeaderButtonHost
{
    /// <summary>
    /// Backing list for the header button row. UpdateDockCloseButton and UpdateHelpButton add to
    /// and remove from whichever collection this field holds at that moment.
    /// </summary>
    private ObservableCollection<HeaderButtonViewModel> _headerButtons = new();

    /// <summary>
    /// Registered without a setter, so bindings can only read it; the CLR setter below still raises
    /// change notifications through SetAndRaise.
    /// </summary>
    public static readonly DirectProperty<RalbenorInteractiveGroup, ObservableCollection<HeaderButtonViewModel>> HeaderButtonsProperty =
        AvaloniaProperty.RegisterDirect<RalbenorInteractiveGroup, ObservableCollection<HeaderButtonViewModel>>(
            nameof(HeaderButtons),
            o => o.HeaderButtons);

    public ObservableCollection<HeaderButtonViewModel> HeaderButtons
    {
        get => _headerButtons;
        set => SetAndRaise(HeaderButtonsProperty, ref _headerButtons, value);
    }

    /// <summary>
    /// Executed with HeaderClickCommandParameter on a single press on the header text;
    /// OnPointerPressed calls Execute without consulting CanExecute. enableDataValidation lets
    /// binding errors surface as validation on this property.
    /// </summary>
    public static readonly DirectProperty<RalbenorInteractiveGroup, ICommand?> HeaderClickCommandProperty =
        AvaloniaProperty.RegisterDirect<RalbenorInteractiveGroup, ICommand?>(
            nameof(HeaderClickCommand),
            group => group.HeaderClickCommand,
            (group, command) => group.HeaderClickCommand = command,
            unsetValue: null,
            enableDataValidation: true);

    private ICommand? _headerClickCommand;

    public ICommand? HeaderClickCommand
    {
        get => _headerClickCommand;
        set => SetAndRaise(HeaderClickCommandProperty, ref _headerClickCommand, value);
    }

    public static readonly DirectProperty<RalbenorInteractiveGroup, ICommand?> BodyClickCommandProperty =
        AvaloniaProperty.RegisterDirect<RalbenorInteractiveGroup, ICommand?>(
            nameof(BodyClickCommand),
            group => group.BodyClickCommand,
            (group, command) => group.BodyClickCommand = command,
            unsetValue: null,
            enableDataValidation: true);

    private ICommand? _bodyClickCommand;

    public ICommand? BodyClickCommand
    {
        get => _bodyClickCommand;
        set => SetAndRaise(BodyClickCommandProperty, ref _bodyClickCommand, value);
    }

    public static readonly StyledProperty<object?> HeaderClickCommandParameterProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, object?>(nameof(HeaderClickCommandParameter));

    public object? HeaderClickCommandParameter
    {
        get => GetValue(HeaderClickCommandParameterProperty);
        set => SetValue(HeaderClickCommandParameterProperty, value);
    }

    public static readonly StyledProperty<object?> BodyClickCommandParameterProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, object?>(nameof(BodyClickCommandParameter));

    public object? BodyClickCommandParameter
    {
        get => GetValue(BodyClickCommandParameterProperty);
        set => SetValue(BodyClickCommandParameterProperty, value);
    }

    /// <summary>
    /// True means expanded and defaults to true. A change raises IsCollapsed (static handler), then
    /// reshapes the header corners and the body row (OnPropertyChanged).
    /// </summary>
    public static readonly DirectProperty<RalbenorInteractiveGroup, bool> ShowContentProperty =
        AvaloniaProperty.RegisterDirect<RalbenorInteractiveGroup, bool>(
            nameof(ShowContent),
            o => o.ShowContent,
            (o, v) => o.ShowContent = v);

    private bool _showContent = true;

    public bool ShowContent
    {
        get => _showContent;
        set => SetAndRaise(ShowContentProperty, ref _showContent, value);
    }

    /// <summary>
    /// Read-only and computed, so it has no backing field; its change notification is raised by
    /// hand from the ShowContent class handler.
    /// </summary>
    public static readonly DirectProperty<RalbenorInteractiveGroup, bool> IsCollapsedProperty =
        AvaloniaProperty.RegisterDirect<RalbenorInteractiveGroup, bool>(
            nameof(IsCollapsed),
            o => o.IsCollapsed);

    public bool IsCollapsed => !ShowContent;

    public static readonly StyledProperty<string?> GroupTypeProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, string?>(nameof(GroupType));

    public string? GroupType
    {
        get => GetValue(GroupTypeProperty);
        set => SetValue(GroupTypeProperty, value);
    }

    public static readonly StyledProperty<Thickness> ContentMarginProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, Thickness>(nameof(ContentMargin), new Thickness(8));

    public Thickness ContentMargin
    {
        get => GetValue(ContentMarginProperty);
        set => SetValue(ContentMarginProperty, value);
    }

    /// <summary>
    /// The default 8.0 doubles as a marker in ApplyGroupTypeConfiguration: a value still equal to
    /// it is treated as unset and replaced by the group type's spacing.
    /// </summary>
    public static readonly StyledProperty<double> ContentSpacingProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, double>(nameof(ContentSpacing), 8.0);

    public double ContentSpacing
    {
        get => GetValue(ContentSpacingProperty);
        set => SetValue(ContentSpacingProperty, value);
    }

    public static readonly StyledProperty<bool> IsScrollableProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, bool>(nameof(IsScrollable), false);

    public bool IsScrollable
    {
        get => GetValue(IsScrollableProperty);
        set => SetValue(IsScrollableProperty, value);
    }

    public static readonly StyledProperty<ScrollBarVisibility> ScrollBarVisibilityProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, ScrollBarVisibility>(
            nameof(ScrollBarVisibility),
            ScrollBarVisibility.Auto);

    public ScrollBarVisibility ScrollBarVisibility
    {
        get => GetValue(ScrollBarVisibilityProperty);
        set => SetValue(ScrollBarVisibilityProperty, value);
    }

    public static readonly StyledProperty<double> MaxScrollableHeightProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, double>(nameof(MaxScrollableHeight), 800);

    public double MaxScrollableHeight
    {
        get => GetValue(MaxScrollableHeightProperty);
        set => SetValue(MaxScrollableHeightProperty, value);
    }

    /// <summary>
    /// When true, UpdateContentContainerHeight pins the content container to ResizableHeight and
    /// the min/max bounds below. The pointer handlers only resize within the bottom strip while the
    /// group is expanded.
    /// </summary>
    public static readonly StyledProperty<bool> IsResizableProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, bool>(nameof(IsResizable), false);

    public bool IsResizable
    {
        get => GetValue(IsResizableProperty);
        set => SetValue(IsResizableProperty, value);
    }

    /// <summary>
    /// Written by drag resizing, clamped to MinResizableHeight..MaxResizableHeight; the default 300
    /// also serves as the unset marker for group type defaults.
    /// </summary>
    public static readonly StyledProperty<double> ResizableHeightProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, double>(nameof(ResizableHeight), 300.0);

    public double ResizableHeight
    {
        get => GetValue(ResizableHeightProperty);
        set => SetValue(ResizableHeightProperty, value);
    }

    /// <summary>
    /// Lower clamp for drag resizing and for the auto-fit height in OnContentSizeLayoutUpdated;
    /// default 100 is the group type unset marker.
    /// </summary>
    public static readonly StyledProperty<double> MinResizableHeightProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, double>(nameof(MinResizableHeight), 100.0);

    public double MinResizableHeight
    {
        get => GetValue(MinResizableHeightProperty);
        set => SetValue(MinResizableHeightProperty, value);
    }

    /// <summary>
    /// Upper clamp for drag resizing; default 600 is the group type unset marker. Auto-fit lifts
    /// the container's MaxHeight past this value.
    /// </summary>
    public static readonly StyledProperty<double> MaxResizableHeightProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, double>(nameof(MaxResizableHeight), 600.0);

    public double MaxResizableHeight
    {
        get => GetValue(MaxResizableHeightProperty);
        set => SetValue(MaxResizableHeightProperty, value);
    }

    /// <summary>
    /// Toggling this hooks or unhooks LayoutUpdated through SetupContentSizeMonitoring. Only
    /// changes are observed, so a group that keeps the default false never subscribes.
    /// </summary>
    public static readonly StyledProperty<bool> AutoAdjustMaxHeightToContentProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, bool>(nameof(AutoAdjustMaxHeightToContent), false);

    public bool AutoAdjustMaxHeightToContent
    {
        get => GetValue(AutoAdjustMaxHeightToContentProperty);
        set => SetValue(AutoAdjustMaxHeightToContentProperty, value);
    }

    /// <summary>
    /// Acts on change only: setting it writes ShowContent to the inverse, and later ShowContent
    /// toggles are not pulled back to this value.
    /// </summary>
    public static readonly StyledProperty<bool> IsCollapsedByDefaultProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, bool>(nameof(IsCollapsedByDefault), false);

    public bool IsCollapsedByDefault
    {
        get => GetValue(IsCollapsedByDefaultProperty);
        set => SetValue(IsCollapsedByDefaultProperty, value);
    }

    /// <summary>
    /// Fallback FontAwesome icon key (e.g. "fa-solid fa-cog") used for header button icons
    /// that do not have an image or their own FontAwesome icon set.
    /// </summary>
    public static readonly StyledProperty<string?> DefaultIconProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, string?>(nameof(DefaultIcon));

    public string? DefaultIcon
    {
        get => GetValue(DefaultIconProperty);
        set => SetValue(DefaultIconProperty, value);
    }

    /// <summary>
    /// Decides whether a help button exists (via HelpTopics.TryGet) and which topic the tutorial
    /// popup shows; changing it closes any open tutorial first.
    /// </summary>
    public static readonly StyledProperty<string?> HelpTopicIdProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, string?>(nameof(HelpTopicId));

    public string? HelpTopicId
    {
        get => GetValue(HelpTopicIdProperty);
        set => SetValue(HelpTopicIdProperty, value);
    }

    /// <summary>
    /// Host-provided localization adapter used to resolve <see cref="HelpTopics"/>
    /// keys into actual prose. Null falls back to the literal key, matching the
    /// convention in the host's LocalizationViewModel.FindLocalizedStringOrReturnTheKey.
    /// </summary>
    public static readonly StyledProperty<ILocalizationViewModel?> LocalizationProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, ILocalizationViewModel?>(nameof(Localization));

    public ILocalizationViewModel? Localization
    {
        get => GetValue(LocalizationProperty);
        set => SetValue(LocalizationProperty, value);
    }

    /// <summary>
    /// Chooses the popup placement and the tutorial arrow side in ShowTutorialPopup; defaults to
    /// Right.
    /// </summary>
    public static readonly StyledProperty<HelpPopupSide> HelpPopupSideProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, HelpPopupSide>(
            nameof(HelpPopupSide),
            HelpPopupSide.Right);

    public HelpPopupSide HelpPopupSide
    {
        get => GetValue(HelpPopupSideProperty);
        set => SetValue(HelpPopupSideProperty, value);
    }

    /// <summary>
    /// Starts true to match the registered unsetValue. When false, ToggleCollapse and chevron
    /// presses do nothing.
    /// </summary>
    private bool _canHideContent = true;

    public static readonly DirectProperty<RalbenorInteractiveGroup, bool> CanHideContentProperty =
        AvaloniaProperty.RegisterDirect<RalbenorInteractiveGroup, bool>(
            nameof(CanHideContent),
            o => o.CanHideContent,
            (o, v) => o.CanHideContent = v,
            unsetValue: true);

    public bool CanHideContent
    {
        get => _canHideContent;
        set => SetAndRaise(CanHideContentProperty, ref _canHideContent, value);
    }

    public static readonly StyledProperty<IBrush?> HeaderBackgroundProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, IBrush?>(nameof(HeaderBackground));

    public IBrush? HeaderBackground
    {
        get => GetValue(HeaderBackgroundProperty);
        set => SetValue(HeaderBackgroundProperty, value);
    }

    public static readonly StyledProperty<IBrush?> BodyBackgroundProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, IBrush?>(nameof(BodyBackground));

    public IBrush? BodyBackground
    {
        get => GetValue(BodyBackgroundProperty);
        set => SetValue(BodyBackgroundProperty, value);
    }

    public static readonly StyledProperty<IBrush?> HeaderForegroundProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, IBrush?>(nameof(HeaderForeground));

    public IBrush? HeaderForeground
    {
        get => GetValue(HeaderForegroundProperty);
        set => SetValue(HeaderForegroundProperty, value);
    }

    public static readonly StyledProperty<IBrush?> CustomBorderBrushProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, IBrush?>(nameof(CustomBorderBrush));

    public IBrush? CustomBorderBrush
    {
        get => GetValue(CustomBorderBrushProperty);
        set => SetValue(CustomBorderBrushProperty, value);
    }

    public static readonly StyledProperty<bool> ShowCollapseChevronProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, bool>(nameof(ShowCollapseChevron), false);

    public bool ShowCollapseChevron
    {
        get => GetValue(ShowCollapseChevronProperty);
        set => SetValue(ShowCollapseChevronProperty, value);
    }

    /// <summary>
    /// Read-only inverse of ShowCollapseChevron, raised from the ShowCollapseChevron class handler
    /// so templates can bind to either polarity.
    /// </summary>
    public static readonly DirectProperty<RalbenorInteractiveGroup, bool> HideCollapseChevronProperty =
        AvaloniaProperty.RegisterDirect<RalbenorInteractiveGroup, bool>(
            nameof(HideCollapseChevron),
            o => o.HideCollapseChevron);

    public bool HideCollapseChevron => !ShowCollapseChevron;

    /// <summary>
    /// Icon key shown on the chevron while the group is expanded; the collapsed key below is used
    /// otherwise.
    /// </summary>
    public static readonly StyledProperty<string> CollapseIconExpandedProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, string>(nameof(CollapseIconExpanded), "fa-solid fa-chevron-down");

    public string CollapseIconExpanded
    {
        get => GetValue(CollapseIconExpandedProperty);
        set => SetValue(CollapseIconExpandedProperty, value);
    }

    public static readonly StyledProperty<string> CollapseIconCollapsedProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, string>(nameof(CollapseIconCollapsed), "fa-solid fa-chevron-right");

    public string CollapseIconCollapsed
    {
        get => GetValue(CollapseIconCollapsedProperty);
        set => SetValue(CollapseIconCollapsedProperty, value);
    }

    public static readonly StyledProperty<bool> IsHeaderEditingProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, bool>(nameof(IsHeaderEditing), false);

    public static readonly StyledProperty<string?> EditingHeaderTextProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, string?>(nameof(EditingHeaderText));

    /// <summary>
    /// Executed with the final EditingHeaderText after CommitHeaderEdit has already set
    /// IsHeaderEditing to false.
    /// </summary>
    public static readonly DirectProperty<RalbenorInteractiveGroup, ICommand?> CommitHeaderEditCommandProperty =
        AvaloniaProperty.RegisterDirect<RalbenorInteractiveGroup, ICommand?>(
            nameof(CommitHeaderEditCommand),
            o => o.CommitHeaderEditCommand,
            (o, v) => o.CommitHeaderEditCommand = v);

    private ICommand? _commitHeaderEditCommand;

    public ICommand? CommitHeaderEditCommand
    {
        get => _commitHeaderEditCommand;
        set => SetAndRaise(CommitHeaderEditCommandProperty, ref _commitHeaderEditCommand, value);
    }

    /// <summary>
    /// Executed with a null parameter when editing is cancelled with Escape.
    /// </summary>
    public static readonly DirectProperty<RalbenorInteractiveGroup, ICommand?> CancelHeaderEditCommandProperty =
        AvaloniaProperty.RegisterDirect<RalbenorInteractiveGroup, ICommand?>(
            nameof(CancelHeaderEditCommand),
            o => o.CancelHeaderEditCommand,
            (o, v) => o.CancelHeaderEditCommand = v);

    private ICommand? _cancelHeaderEditCommand;

    public ICommand? CancelHeaderEditCommand
    {
        get => _cancelHeaderEditCommand;
        set => SetAndRaise(CancelHeaderEditCommandProperty, ref _cancelHeaderEditCommand, value);
    }

    /// <summary>
    /// Edit state; making the template's edit box visible triggers the focus-and-select
    /// subscription in SetupHeaderEditEventHandlers.
    /// </summary>
    public bool IsHeaderEditing
    {
        get => GetValue(IsHeaderEditingProperty);
        set => SetValue(IsHeaderEditingProperty, value);
    }

    public string? EditingHeaderText
    {
        get => GetValue(EditingHeaderTextProperty);
        set => SetValue(EditingHeaderTextProperty, value);
    }

    /// <summary>
    /// Toggling this adds or removes the dock-close header button and sets the :docked
    /// pseudo-class. While true, UpdateHeaderCorners uses square corners.
    /// </summary>
    public static readonly StyledProperty<bool> IsDockableProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, bool>(nameof(IsDockable), false);

    public bool IsDockable
    {
        get => GetValue(IsDockableProperty);
        set => SetValue(IsDockableProperty, value);
    }

    public static readonly StyledProperty<string> DockIdProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, string>(nameof(DockId), string.Empty);

    public string DockId
    {
        get => GetValue(DockIdProperty);
        set => SetValue(DockIdProperty, value);
    }

    /// <summary>
    /// Stable AutomationId for the expander chevron (collapse/expand toggle) in this
    /// group's header. Null falls back to no AutomationId on the chevron.
    /// </summary>
    public static readonly StyledProperty<string?> CollapseAutomationIdProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, string?>(nameof(CollapseAutomationId));

    public string? CollapseAutomationId
    {
        get => GetValue(CollapseAutomationIdProperty);
        set => SetValue(CollapseAutomationIdProperty, value);
    }

    /// <summary>
    /// Stable AutomationId for the group's drag handle.
    /// </summary>
    public static readonly StyledProperty<string?> DragHandleAutomationIdProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, string?>(nameof(DragHandleAutomationId));

    public string? DragHandleAutomationId
    {
        get => GetValue(DragHandleAutomationIdProperty);
        set => SetValue(DragHandleAutomationIdProperty, value);
    }

    /// <summary>
    /// When true, the header strip can receive keyboard focus and respond to
    /// Alt+Up / Alt+Down by raising <see cref="HeaderMoveRequestedEvent"/>.
    /// The host subscribes to that event to reorder groups.
    /// Defaults to false so existing hosts are unaffected.
    /// </summary>
    public static readonly StyledProperty<bool> HeaderFocusableProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, bool>(nameof(HeaderFocusable), false);

    public bool HeaderFocusable
    {
        get => GetValue(HeaderFocusableProperty);
        set => SetValue(HeaderFocusableProperty, value);
    }

    /// <summary>
    /// Raised when the user presses Alt+Up or Alt+Down on a focused group header.
    /// The event args carry the relative direction (-1 = up, 1 = down)
    /// and the source <see cref="RalbenorInteractiveGroup"/>. The host is responsible
    /// for mutating its own ordered collection in response.
    /// </summary>
    public static readonly RoutedEvent<HeaderMoveRequestedEventArgs> HeaderMoveRequestedEvent =
        RoutedEvent.Register<RalbenorInteractiveGroup, HeaderMoveRequestedEventArgs>(
            nameof(HeaderMoveRequested),
            RoutingStrategies.Bubble);

    /// <summary>
    /// CLR wrapper over the bubbling routed event, so handlers can also be attached on an ancestor.
    /// </summary>
    public event EventHandler<HeaderMoveRequestedEventArgs> HeaderMoveRequested
    {
        add => AddHandler(HeaderMoveRequestedEvent, value);
        remove => RemoveHandler(HeaderMoveRequestedEvent, value);
    }

    public static readonly StyledProperty<ContextMenu?> HeaderContextMenuProperty =
        AvaloniaProperty.Register<RalbenorInteractiveGroup, ContextMenu?>(nameof(HeaderContextMenu));

    public ContextMenu? HeaderContextMenu
    {
        get => GetValue(HeaderContextMenuProperty);
        set => SetValue(HeaderContextMenuProperty, value);
    }

    /// <summary>
    /// Raised when the user clicks the close button of a docked group.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> DockCloseRequestedEvent =
        RoutedEvent.Register<RalbenorInteractiveGroup, RoutedEventArgs>(
            nameof(DockCloseRequested),
            RoutingStrategies.Bubble);

    public event EventHandler<RoutedEventArgs> DockCloseRequested
    {
        add => AddHandler(DockCloseRequestedEvent, value);
        remove => RemoveHandler(DockCloseRequestedEvent, value);
    }

    /// <summary>
    /// Reorder keys are honoured only when the header background itself is the focused source, not
    /// one of its children. The modifier test is an exact match, so Alt+Shift+Up does not count.
    /// Example: Alt+Down raises a request with direction 1.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        var wantsMove = HeaderFocusable
            && e.KeyModifiers == KeyModifiers.Alt
            && (e.Key == Key.Up || e.Key == Key.Down)
            && e.Source == _headerBackground;

        if (wantsMove)
        {
            RaiseEvent(new HeaderMoveRequestedEventArgs(
                HeaderMoveRequestedEvent,
                this,
                e.Key == Key.Up ? -1 : 1));
            // Marking the key handled and returning skips base.OnKeyDown, so the arrow key is not
            // processed again.
            e.Handled = true;
            return;
        }

        // Any other key, or an Alt+arrow on a non-header source, follows the normal key path.
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Template parts found in OnApplyTemplate; each can be null when the template lacks it, so
    /// every use checks for null.
    /// </summary>
    private Grid? _groupGrid;
    private Border? _outerBorder;
    private ContentPresenter? _headerPresenter;
    private Border? _headerBackground;
    private Grid? _contentContainer;
    private ScrollViewer? _scrollableContent;
    private ContentPresenter? _scrollableContentPresenter;
    private TextBox? _headerEditTextBox;
    private IDisposable? _headerEditVisibilitySubscription;
    /// <summary>
    /// Click count of the latest press; a value of 1 is what lets HeaderClickCommand run.
    /// </summary>
    private int _clickCount;
    /// <summary>
    /// Drag-resize state: the pointer's Y and ResizableHeight at press time are the baseline for
    /// every later move.
    /// </summary>
    private bool _isResizing;
    private double _resizeStartY;
    private double _resizeStartHeight;
    /// <summary>
    /// Tracks whether the resize cursor is currently shown, so the cursor is only swapped on
    /// entering and leaving the strip.
    /// </summary>
    private bool _isInResizeZone;
    private Cursor? _originalCursor;
    /// <summary>
    /// Buttons this control creates itself; holding them lets the right instance be removed from
    /// HeaderButtons later and lets ActivateHeaderButton recognise the close button.
    /// </summary>
    private HeaderButtonViewModel? _dockCloseButton;
    private HeaderButtonViewModel? _helpButton;
    /// <summary>
    /// At most one dropdown popup and one tutorial popup exist at a time; their fields are nulled
    /// when they are hidden.
    /// </summary>
    private Popup? _dropdownPopup;
    private ColorDropdownPopup? _colorDropdown;
    private HeaderButtonViewModel? _currentDropdownButton;
    private Popup? _tutorialPopup;
    private TutorialPopup? _tutorialContent;

    /// <summary>Optional host callback invoked with the topic id whenever a help popup
    /// is opened. Used by tests to verify popup content; production hosts may ignore it.</summary>
    public static Action<string>? HelpTopicOpened;

    /// <summary>
    /// Pointer that pressed the chevron and may still complete the toggle; null means nothing is
    /// armed.
    /// </summary>
    private IPointer? _chevronArmedPointer;
    /// <summary>
    /// Guards against attaching OnContentSizeLayoutUpdated to LayoutUpdated twice.
    /// </summary>
    private bool _isMonitoringContentSize;

    /// <summary>
    /// The class handlers registered here run for every instance whenever the named property
    /// changes.
    /// </summary>
    static RalbenorInteractiveGroup()
    {
        // Changes to these properties invalidate the control's visual so it is redrawn.
        AffectsRender<RalbenorInteractiveGroup>(ShowContentProperty, HeaderBackgroundProperty, HeaderForegroundProperty, CustomBorderBrushProperty, ShowCollapseChevronProperty, CollapseIconExpandedProperty, CollapseIconCollapsedProperty, BodyBackgroundProperty, IsResizableProperty, ResizableHeightProperty);

        ShowContentProperty.Changed.AddClassHandler<RalbenorInteractiveGroup>((control, e) =>
        {
            // IsCollapsed is the negated ShowContent; a value that is not a bool falls back to
            // true, which is reported as not collapsed.
            control.RaisePropertyChanged(IsCollapsedProperty, !(e.OldValue as bool? ?? true), !(e.NewValue as bool? ?? true));
        });

        IsCollapsedByDefaultProperty.Changed.AddClassHandler<RalbenorInteractiveGroup>((control, e) =>
        {
            var val = e.NewValue as bool? ?? false;
            // Example: IsCollapsedByDefault set to true in markup writes ShowContent = false, so
            // the group starts collapsed.
            control.ShowContent = !val;
        });

        ShowCollapseChevronProperty.Changed.AddClassHandler<RalbenorInteractiveGroup>((control, e) =>
        {
            // Same negation as for IsCollapsed, with false as the fallback.
            control.RaisePropertyChanged(HideCollapseChevronProperty, !(e.OldValue as bool? ?? false), !(e.NewValue as bool? ?? false));
        });

        GroupTypeProperty.Changed.AddClassHandler<RalbenorInteractiveGroup>((control, e) =>
        {
            // Reapplies the type's defaults each time GroupType changes.
            control.ApplyGroupTypeConfiguration();
        });

        IsDockableProperty.Changed.AddClassHandler<RalbenorInteractiveGroup>((control, e) =>
        {
            control.UpdateDockCloseButton();
            control.PseudoClasses.Set(":docked", control.IsDockable);
        });

        HelpTopicIdProperty.Changed.AddClassHandler<RalbenorInteractiveGroup>((control, _) =>
        {
            // A changed (or removed) help topic invalidates any popup that is already open:
            // its content belongs to the previous topic. Close it before swapping the button.
            control.HideTutorialPopup();
            control.UpdateHelpButton();
        });
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new RalbenorInteractiveGroupAutomationPeer(this);

    /// <summary>
    /// Keeps the template parts in sync with instance properties; a single change hits at most one
    /// branch.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property.Equals(HeaderTemplateProperty))
        {
            // Swapping HeaderTemplate switches between the built-in header grid and the templated
            // presenter.
            UpdateHeader();
        }
        else if (change.Property.Equals(ShowContentProperty))
        {
            UpdateHeaderCorners();
        }
        else if (change.Property.Equals(IsResizableProperty) ||
                 change.Property.Equals(ResizableHeightProperty) ||
                 change.Property.Equals(MinResizableHeightProperty) ||
                 change.Property.Equals(MaxResizableHeightProperty))
        {
            // Any of the four sizing properties reapplies the container's height constraints,
            // including the changes drag resizing makes.
            UpdateContentContainerHeight();
        }
        else if (change.Property.Equals(AutoAdjustMaxHeightToContentProperty))
        {
            SetupContentSizeMonitoring();
        }
    }

    /// <summary>
    /// Decides in a fixed order: claim focus for the drag handle, then chevron, then header button,
    /// then header text. The chevron and header-button paths return without calling the base
    /// handler.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        _clickCount = e.ClickCount;
        var source = e.Source as Control;
        var sourceName = source?.Name;
        // Each new press disarms any earlier chevron press, so only the press/release pair of one
        // gesture can toggle.
        _chevronArmedPointer = null;

        // Claim focus on any left press on the drag-handle area so keyboard users can
        // reach the header and reorder it with Alt+Up/Down.
        // Presses on the action buttons and the header text editor are excluded.
        if (HeaderFocusable &&
            e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            IsDragHandleSource(source))
        {
            _headerBackground?.Focus(NavigationMethod.Pointer);
        }

        // A chevron press returns before base even when it is not armed, as with a right-button
        // press or CanHideContent false.
        if (IsChevronClick(source))
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && CanHideContent)
            {
                // Arm the chevron press; actual expand/collapse is deferred until the
                // pointer is released over the chevron (so a drag that starts over it
                // can no longer toggle the group's expansion).
                _chevronArmedPointer = e.Pointer;
                e.Handled = true;
            }
            return;
        }
        else
        {
            // Header buttons act on press, not on release like the chevron.
            var headerButton = GetHeaderButtonClick(source);
            if (headerButton != null)
            {
                if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    // source is non-null here because GetHeaderButtonClick returns null for a null
                    // source.
                    ActivateHeaderButton(headerButton, source!);
                    e.Handled = true;
                }
                return;
            }
            else if (sourceName != null &&
                     (sourceName == "HeaderText" || sourceName == "HeaderTextNoChevron"))
            {
                // Only the first press of a click sequence runs the command; the second press of a
                // double-click has a ClickCount of 2 and skips it.
                if (_clickCount == 1)
                {
                    HeaderClickCommand?.Execute(HeaderClickCommandParameter);
                }
                // Double-click keeps bubbling; do NOT mark handled here.
            }
        }

        base.OnPointerPressed(e);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
    }

    /// <summary>
    /// Completes the chevron gesture armed in OnPointerPressed.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        var armedPointer = _chevronArmedPointer;
        // The arm is cleared before checking, so every release disarms, whether or not it toggles.
        _chevronArmedPointer = null;

        // Only honour the release when this is the same pointer that armed the
        // press, the release commits a primary-button click, and the release
        // happens over the chevron itself.
        if (armedPointer != null
            && armedPointer == e.Pointer
            && e.InitialPressMouseButton == MouseButton.Left
            && e.Source is Control source
            && IsChevronClick(source))
        {
            var point = e.GetPosition(source);
            var bounds = source.Bounds;
            // Bounds are in the parent's coordinates while GetPosition is local to the source.
            // Rebuilding the rect from its size puts its origin at 0,0. Example: bounds
            // (40,5,16,16) become (0,0,16,16), and a release at (8,8) lies inside.
            bounds = new Rect(bounds.Size); // Bounds to local coords
            if (bounds.Contains(point))
            {
                ToggleCollapse();
                e.Handled = true;
                return;
            }
        }

        base.OnPointerReleased(e);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        // A press whose capture is lost, for example to a drag, cannot toggle on a later release.
        _chevronArmedPointer = null;
        base.OnPointerCaptureLost(e);
    }

    /// <summary>
    /// Toggles the collapsed/expanded state. No-op when the host disabled collapse
    /// (<see cref="CanHideContent"/> == false), matching the chevron behaviour.
    /// </summary>
    public void ToggleCollapse()
    {
        if (CanHideContent)
        {
            ShowContent = !ShowContent;
        }
    }

    /// <summary>
    /// Cancels a pending chevron press without toggling. Called when a drag is about
    /// to start so a drag that begins over the chevron no longer collapses the group
    /// on release.
    /// </summary>
    internal void CancelChevronPress()
    {
        _chevronArmedPointer = null;
    }

    /// <summary>
    /// True when the pressed source lies within this group's header structure and not
    /// inside a header button or the header text editor. This is the drag handle zone.
    /// </summary>
    internal bool IsDragHandleSource(Control? source)
    {
        // Climbs the Parent chain from the source. The first button or editor name found returns
        // false, and reaching this group returns whether any header structure name was passed on
        // the way. A chain that ends before reaching this group also returns false. Example: a
        // press on the HeaderText text returns true; a press on a HeaderButtonIcon returns false.
        var current = source;
        var sawGroupStructure = false;
        while (current != null)
        {
            // Stop at real control content (not our group helper glyphs).
            if (current.Name == "HeaderButtonClickArea" ||
                current.Name == "HeaderButtonIcon" ||
                current.Name == "PART_HeaderEditTextBox")
            {
                return false;
            }

            if (current.Name is "PART_HeaderBackground" or "PART_GroupHeader" or
                "ChevronClickArea" or "HeaderText" or "HeaderTextNoChevron" or
                "PART_CollapseChevron" or "GroupBorder")
            {
                sawGroupStructure = true;
            }

            if (current == this)
            {
                return sawGroupStructure;
            }

            current = current.Parent as Control;
        }

        return false;
    }

    /// <summary>
    /// The whole ChevronClickArea and the glyph containers count as the chevron, not only
    /// PART_CollapseChevron. The walk stops at this group, so an enclosing group's chevron is never
    /// matched.
    /// </summary>
    private bool IsChevronClick(Control? source)
    {
        if (source == null)
            return false;

        // Fast path: direct name match on the collapse chevron
        if (source.Name == "PART_CollapseChevron")
            return true;

        var current = source;
        while (current != null && current != this)
        {
            if (current.Name == "PART_CollapseChevron" ||
                current.Name == "ChevronExpanded" ||
                current.Name == "ChevronCollapsed")
                return true;
            if (current.Name == "ChevronClickArea" ||
                current.Name == "GroupChevron" ||
                current.Name == "GroupChevronCollapsed")
                return true;

            current = current.Parent as Control;
        }
        return false;
    }

    /// <summary>
    /// Same walk as IsChevronClick, but any header part counts, including header buttons, which
    /// IsDragHandleSource excludes.
    /// </summary>
    internal bool IsHeaderAreaClick(Control? source)
    {
        if (source == null)
            return false;

        var current = source;
        while (current != null && current != this)
        {
            if (current.Name is "PART_HeaderBackground" or "HeaderButtonClickArea" or "PART_GroupHeader" or "ChevronClickArea" or "HeaderButtonIcon" or "HeaderText" or "HeaderTextNoChevron" or "PART_CollapseChevron")
                return true;

            current = current.Parent as Control;
        }
        return false;
    }

    /// <summary>
    /// HandleClick runs first, so the branches below read the button state it leaves, for example
    /// the IsDropdownOpen that decides show versus hide.
    /// </summary>
    public void ActivateHeaderButton(HeaderButtonViewModel button, Control source)
    {
        button.HandleClick();

        // The close button only raises DockCloseRequested; the host decides what closing means,
        // and no command runs.
        if (button == _dockCloseButton)
        {
            RaiseEvent(new RoutedEventArgs(DockCloseRequestedEvent));
            return;
        }

        // Branches are exclusive and checked in this order: menu, help, dropdown, then plain
        // command.
        if (button.IsMenuButton)
            OpenContextMenu(source);
        else if (button.IsHelpButton)
        {
            ShowTutorialPopup(button, source);
            if (!string.IsNullOrEmpty(HelpTopicId))
                HelpTopicOpened?.Invoke(HelpTopicId);
        }
        else if (button.IsDropdownButton)
        {
            if (button.IsDropdownOpen)
            {
                ShowDropdownPopup(button, source);
            }
            else
            {
                HideDropdownPopup();
            }
        }
        else if (button.Command is { } command && command.CanExecute(button.CommandParameter))
        {
            command.Execute(button.CommandParameter);
        }
    }

    /// <summary>
    /// Maps a pressed control to its button's view model. The click area carries it as DataContext;
    /// for the icon, only its direct parent's DataContext is tried, and the search stops there.
    /// </summary>
    private HeaderButtonViewModel? GetHeaderButtonClick(Control? source)
    {
        if (source == null)
            return null;

        var current = source;
        while (current != null && current != this)
        {
            if (current.Name == "HeaderButtonClickArea")
            {
                return current.DataContext as HeaderButtonViewModel;
            }
            else if (current.Name == "HeaderButtonIcon")
            {
                var parent = current.Parent as Control;
                if (parent != null)
                {
                    return parent.DataContext as HeaderButtonViewModel;
                }
                return null;
            }

            current = current.Parent as Control;
        }

        return null;
    }

    /// <summary>
    /// Takes the template's parts and brings them in line with the current header, corners,
    /// height and header editor.
    /// </summary>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        // The old edit box's handlers are removed while the field still points at it. Reversing
        // these steps would leave handlers on a text box from the previous template.
        base.OnApplyTemplate(e);

        CleanupHeaderEditEventHandlers();
        _outerBorder = e.NameScope.Find<Border>("GroupBorder");
        _headerBackground = e.NameScope.Find<Border>("PART_HeaderBackground");
        _groupGrid = e.NameScope.Find<Grid>("GroupGrid");
        _headerPresenter = e.NameScope.Find<ContentPresenter>("PART_GroupHeader");
        _contentContainer = e.NameScope.Find<Grid>("PART_ContentContainer");
        _scrollableContent = e.NameScope.Find<ScrollViewer>("PART_ScrollableContent");
        _scrollableContentPresenter = e.NameScope.Find<ContentPresenter>("PART_ContentPresenter");
        _headerEditTextBox = e.NameScope.Find<TextBox>("PART_HeaderEditTextBox");
        SetupHeaderEditEventHandlers();

        // Brings the new parts in line with properties that may have changed before the template
        // existed.
        UpdateHeader();
        UpdateHeaderCorners();
        UpdateContentContainerHeight();
    }

    private void UpdateHeader()
    {
        // With no HeaderTemplate the built-in header grid is shown and the presenter is hidden;
        // with one, the reverse.
        var useStackPanel = HeaderTemplate == null;
        if (_groupGrid != null)
            _groupGrid.IsVisible = useStackPanel;
        if (_headerPresenter != null)
            _headerPresenter.IsVisible = !useStackPanel;
    }

    private void UpdateHeaderCorners()
    {
        // Docked groups get square corners. Expanded groups round only the top corners so the
        // header joins the body. Collapsed groups round all four corners at radius 2.
        var headerCornerRadius = IsDockable
            ? new CornerRadius(0)
            : ShowContent
                ? new CornerRadius(2, 2, 0, 0)
                : new CornerRadius(2, 2, 2, 2);
        if (_headerPresenter != null)
            _headerPresenter.CornerRadius = headerCornerRadius;
        if (_headerBackground != null)
            _headerBackground.CornerRadius = headerCornerRadius;

        // Only applies when the border's child is a Grid with at least two rows; row 1 goes to 0
        // height when collapsed and to star height when expanded.
        if (_outerBorder?.Child is Grid grid && grid.RowDefinitions.Count > 1)
        {
            grid.RowDefinitions[1].Height = ShowContent ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }
    }

    private void UpdateContentContainerHeight()
    {
        if (_contentContainer == null)
            return;

        if (IsResizable)
        {
            _contentContainer.Height = ResizableHeight;
            _contentContainer.MinHeight = MinResizableHeight;
            _contentContainer.MaxHeight = MaxResizableHeight;
        }
        else
        {
            // ClearValue drops the local values set above, so heights from styles or the template
            // apply again.
            _contentContainer.ClearValue(HeightProperty);
            _contentContainer.ClearValue(MinHeightProperty);
            _contentContainer.ClearValue(MaxHeightProperty);
        }
    }

    /// <summary>
    /// A type with no configuration changes nothing. Most values are replaced only while they still
    /// equal their registered defaults (within 0.01), so values set explicitly win. Example:
    /// ContentSpacing 8.0 takes the type's spacing, while 12 is kept.
    /// </summary>
    private void ApplyGroupTypeConfiguration()
    {
        var config = GroupTypeConfigurations.GetConfigurationByType(GroupType);
        if (config == null)
            return;

        if (!string.IsNullOrEmpty(config.StyleClass))
        {
            // Clearing removes every class on the control, including ones set in markup, before
            // the type's class is added.
            Classes.Clear();
            Classes.Add(config.StyleClass);
        }

        if (Math.Abs(ContentSpacing - 8.0) < 0.01)
            ContentSpacing = config.ContentSpacing;

        // The chevron is touched only while collapsing is allowed and the chevron is currently
        // off.
        if (CanHideContent && !ShowCollapseChevron)
            ShowCollapseChevron = config.DefaultCollapsible;

        if (string.IsNullOrEmpty(DefaultIcon))
            DefaultIcon = config.DefaultIcon;

        // A type can switch resizing on, but never switches it off.
        if (!IsResizable && config.DefaultResizable)
            IsResizable = config.DefaultResizable;
        if (Math.Abs(ResizableHeight - 300.0) < 0.01)
            ResizableHeight = config.DefaultResizableHeight;

        if (Math.Abs(MinResizableHeight - 100.0) < 0.01)
            MinResizableHeight = config.DefaultMinHeight;

        if (Math.Abs(MaxResizableHeight - 600.0) < 0.01)
            MaxResizableHeight = config.DefaultMaxHeight;
    }

    /// <summary>
    /// Creates the close button once and appends it to the end of HeaderButtons. Undocking removes
    /// that same instance and forgets it.
    /// </summary>
    private void UpdateDockCloseButton()
    {
        if (IsDockable && _dockCloseButton == null)
        {
            _dockCloseButton = new HeaderButtonViewModel
            {
                FontAwesomeIcon = "fa-xmark",
                IconSize = 10
            };
            BindToolTip(_dockCloseButton, "ClosePanel");
            HeaderButtons.Add(_dockCloseButton);
        }
        else if (!IsDockable && _dockCloseButton != null)
        {
            HeaderButtons.Remove(_dockCloseButton);
            _dockCloseButton = null;
        }
    }

    /// <summary>
    /// The binding is set at LocalValue priority on the view model's ToolTip, so the text follows
    /// resource changes such as a language switch.
    /// </summary>
    private void BindToolTip(HeaderButtonViewModel button, string key)
    {
        // Live-updating translated tooltip: the resource observable re-resolves the text
        // whenever the resource changes.
        button.Bind(
            HeaderButtonViewModel.ToolTipProperty,
            this.GetResourceObservable(ControlText.ResourceKey(key)),
            BindingPriority.LocalValue);
    }

    /// <summary>
    /// The button's presence follows whether HelpTopics resolves HelpTopicId. Moving from one valid
    /// topic to another keeps the existing button, because the popup reads HelpTopicId when it
    /// opens.
    /// </summary>
    private void UpdateHelpButton()
    {
        var topic = HelpTopics.TryGet(HelpTopicId);
        if (topic != null && _helpButton == null)
        {
            _helpButton = new HeaderButtonViewModel
            {
                FontAwesomeIcon = "fa-circle-info",
                Type = HeaderButtonType.Help,
                IsHoverGated = true,
                IconSize = 12
            };
            BindToolTip(_helpButton, "HelpAndTips");
            HeaderButtons.Add(_helpButton);
        }
        else if (topic == null && _helpButton != null)
        {
            HeaderButtons.Remove(_helpButton);
            _helpButton = null;
        }
    }

    /// <summary>
    /// Uses the inherited ContextMenu property and does nothing when none is set. The menu is
    /// placed at the pressed button, or at the group when no target is given.
    /// </summary>
    private void OpenContextMenu(Control? placementTarget)
    {
        if (ContextMenu == null)
            return;

        ContextMenu.PlacementTarget = placementTarget ?? this;
        ContextMenu.Open(this);
    }

    /// <summary>
    /// Shows or hides the color dropdown from the button's current IsDropdownOpen, as the dropdown
    /// branch of ActivateHeaderButton does.
    /// </summary>
    private void HandleDropdownToggle(HeaderButtonViewModel headerButton, Control clickSource)
    {
        if (headerButton.IsDropdownOpen)
        {
            ShowDropdownPopup(headerButton, clickSource);
        }
        else
        {
            HideDropdownPopup();
        }
    }

    /// <summary>
    /// A new popup and color view are built on every open. Both existing popups are closed first,
    /// so only this one remains open.
    /// </summary>
    private void ShowDropdownPopup(HeaderButtonViewModel headerButton, Control clickSource)
    {
        // Only one HeaderButton popup (dropdown OR tutorial) may be open at a time. Opening the
        // color dropdown closes any open tutorial popup; HideDropdownPopup is a no-op when no
        // dropdown is open yet.
        HideTutorialPopup();
        HideDropdownPopup();

        // Created closed; it is opened only after the child, logical parent and handlers are in
        // place.
        _dropdownPopup = new Popup
        {
            PlacementTarget = clickSource,
            PlacementMode = PlacementMode.Bottom,
            IsOpen = false,
            IsLightDismissEnabled = true
        };

        // Create the color dropdown view
        _colorDropdown = new ColorDropdownPopup();
        // The logical parent lets the popup content find resources and inherit the DataContext
        // through this group.
        _dropdownPopup.Child = _colorDropdown;

        // Store reference to current button for cleanup
        _currentDropdownButton = headerButton;

        // Set logical parent
        ((ISetLogicalParent)_dropdownPopup).SetParent(this);

        // Subscribe to popup closed event
        _dropdownPopup.Closed += OnDropdownPopupClosed;

        // Subscribe to color selection events
        _colorDropdown.ColorSelectedAction = selectedColor =>
        {
            // The target is read by reflection from a property named Group on the DataContext. Any
            // other DataContext shape makes a selection only close the popup.
            if (DataContext != null)
            {
                var groupProperty = DataContext.GetType().GetProperty("Group");
                if (groupProperty?.GetValue(DataContext) is FixturesLogicalGroupViewModel logicalGroup)
                {
                    // A selected value of 0 means no color and yields a transparent brush; any
                    // other value is read as a packed ARGB color.
                    IBrush? selectedBrush = selectedColor != 0
                        ? new ImmutableSolidColorBrush(Color.FromUInt32(selectedColor))
                        : Brushes.Transparent;

                    // With a coordinator found up the tree, the color goes to every selected group
                    // with this one as reference; otherwise only this group is recolored.
                    var coordinator = FindGroupMultiSelectCoordinator();
                    if (coordinator != null)
                    {
                        coordinator.ApplyColorToSelectedGroups(selectedBrush, logicalGroup);
                    }
                    else
                    {
                        logicalGroup.GroupColor = selectedBrush;
                    }
                }
            }

            // The dropdown closes after every selection, whether or not a color was applied.
            HideDropdownPopup();
        };

        // Open the popup
        _dropdownPopup.IsOpen = true;
    }

    /// <summary>
    /// Can be called when nothing is open. It drops the popup, detaches it from the logical tree
    /// and resets the owning button's IsDropdownOpen, so the next click opens it again.
    /// </summary>
    private void HideDropdownPopup()
    {
        if (_dropdownPopup != null)
        {
            _dropdownPopup.IsOpen = false;
            _dropdownPopup.Closed -= OnDropdownPopupClosed;
            ((ISetLogicalParent)_dropdownPopup).SetParent(null);
            _dropdownPopup = null;
        }

        _colorDropdown = null;

        if (_currentDropdownButton != null)
        {
            _currentDropdownButton.IsDropdownOpen = false;
            _currentDropdownButton = null;
        }
    }

    /// <summary>
    /// Both popups are closed before a new tutorial opens. When HelpTopicId no longer resolves,
    /// nothing opens.
    /// </summary>
    private void ShowTutorialPopup(HeaderButtonViewModel button, Control clickSource)
    {
        // Only one HeaderButton popup (dropdown OR tutorial) may be open at a time. Opening the
        // tutorial closes any open color dropdown; HideDropdownPopup is a no-op when no dropdown
        // is open yet.
        HideDropdownPopup();
        HideTutorialPopup();

        var topic = HelpTopics.TryGet(HelpTopicId);
        if (topic == null)
            return;

        // Pre-compute the arrow offset so it points at the help button: take the button's
        // center relative to this group's bounds, along the edge the popup is attached to.
        var arrowOffset = 24d;
        if (clickSource != null)
        {
            var translated = clickSource.TranslatePoint(
                new Point(clickSource.Bounds.Width / 2, clickSource.Bounds.Height / 2),
                this);
            if (translated.HasValue)
            {
                // For left or right placement the arrow runs along the vertical edge and uses the
                // Y coordinate; for top placement it uses X.
                var centerAlongEdge = HelpPopupSide != HelpPopupSide.Top
                    ? translated.Value.Y
                    : translated.Value.X;
                // Example: a button center at y=15 gives 15 - 7 = 8; a center at y=9 gives 2,
                // which is raised to the minimum of 4.
                arrowOffset = Math.Max(4d, centerAlongEdge - 7d);
            }
        }

        // Text is resolved once at open time through GetLocalizedString, so a missing adapter
        // shows the raw keys. The arrow sits on the side facing the group: a popup on the left
        // gets its arrow on its right edge.
        _tutorialContent = new TutorialPopup
        {
            Title = GetLocalizedString(topic.TitleKey),
            Body = GetLocalizedString(topic.BodyKey),
            Tips = topic.TipKeys.Select(GetLocalizedString).ToArray(),
            ArrowSide = HelpPopupSide switch
            {
                HelpPopupSide.Left => TutorialArrowSide.Right,
                HelpPopupSide.Top => TutorialArrowSide.Bottom,
                _ => TutorialArrowSide.Left
            },
            ArrowOffset = arrowOffset
        };

        // Anchored to the whole group rather than the button; ArrowOffset is what lines the arrow
        // up with the button.
        _tutorialPopup = new Popup
        {
            PlacementTarget = this,
            PlacementMode = HelpPopupSide switch
            {
                HelpPopupSide.Left => PlacementMode.LeftEdgeAlignedTop,
                HelpPopupSide.Top => PlacementMode.TopEdgeAlignedLeft,
                _ => PlacementMode.RightEdgeAlignedTop
            },
            IsLightDismissEnabled = true,
            Child = _tutorialContent
        };

        ((ISetLogicalParent)_tutorialPopup).SetParent(this);
        // Light dismiss (Closed) and the popup's own close action (CloseRequested) both end in
        // HideTutorialPopup.
        _tutorialPopup.Closed += OnTutorialPopupClosed;
        _tutorialContent.CloseRequested += OnTutorialPopupCloseRequested;
        _tutorialPopup.IsOpen = true;
    }

    /// <summary>
    /// Can be called when nothing is open. Closed is detached before IsOpen is set to false, so
    /// closing from here does not call back into this method through OnTutorialPopupClosed.
    /// </summary>
    private void HideTutorialPopup()
    {
        if (_tutorialContent != null)
        {
            _tutorialContent.CloseRequested -= OnTutorialPopupCloseRequested;
        }

        if (_tutorialPopup != null)
        {
            _tutorialPopup.Closed -= OnTutorialPopupClosed;
            _tutorialPopup.IsOpen = false;
            ((ISetLogicalParent)_tutorialPopup).SetParent(null);
            _tutorialPopup = null;
        }

        _tutorialContent = null;
    }

    private void OnTutorialPopupClosed(object? sender, EventArgs e) => HideTutorialPopup();

    private void OnTutorialPopupCloseRequested(object? sender, EventArgs e) => HideTutorialPopup();

    /// <summary>
    /// Starts with this group's own DataContext and climbs Parent; the first DataContext that
    /// implements the interface wins, and a root with none returns null.
    /// </summary>
    private IGroupMultiSelectActions? FindGroupMultiSelectCoordinator()
    {
        StyledElement? current = this;
        while (current != null)
        {
            if (current.DataContext is IGroupMultiSelectActions coordinator)
                return coordinator;
            current = current.Parent;
        }
        return null;
    }

    /// <summary>
    /// Runs when the dropdown closes by light dismiss, so the button's open flag does not stay set
    /// and the next click reopens it.
    /// </summary>
    private void OnDropdownPopupClosed(object? sender, EventArgs e)
    {
        if (_currentDropdownButton != null)
        {
            _currentDropdownButton.IsDropdownOpen = false;
            _currentDropdownButton = null;
        }
    }

    /// <summary>
    /// The zone is the bottom 8 px of the group's bounds, and only while resizable and expanded.
    /// Example: at height 320, pointer Y from 312 to 320 is inside.
    /// </summary>
    private bool IsInResizeZone(PointerEventArgs e)
    {
        if (!IsResizable || !ShowContent)
            return false;

        var position = e.GetPosition(this);
        var resizeHandleHeight = 8.0;
        var bounds = Bounds;
        return position.Y >= (bounds.Height - resizeHandleHeight) &&
               position.Y <= bounds.Height;
    }

    /// <summary>
    /// Acts only on transitions: entering saves the current cursor and shows the north-south
    /// cursor; leaving restores it, or the arrow cursor if none was saved.
    /// </summary>
    private void UpdateCursor(bool inResizeZone)
    {
        if (inResizeZone && !_isInResizeZone)
        {
            _originalCursor = Cursor;
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
            _isInResizeZone = true;
        }
        else if (!inResizeZone && _isInResizeZone)
        {
            Cursor = _originalCursor ?? new Cursor(StandardCursorType.Arrow);
            _isInResizeZone = false;
        }
    }

    /// <summary>
    /// Height follows the pointer's vertical travel since the press, clamped to the min/max.
    /// Example: start height 300 at y=310, pointer at 360 gives 350; pointer at 700 gives 690,
    /// clamped to 600.
    /// </summary>
    private void OnControlPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_isResizing)
        {
            var delta = e.GetPosition(this).Y - _resizeStartY;
            var newHeight = _resizeStartHeight + delta;
            newHeight = Math.Max(MinResizableHeight, Math.Min(MaxResizableHeight, newHeight));
            ResizableHeight = newHeight;
            e.Handled = true;
        }
        else
        {
            // Outside a drag, moving only updates the cursor.
            var inResizeZone = IsInResizeZone(e);
            UpdateCursor(inResizeZone);
        }
    }

    private void OnControlPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (IsInResizeZone(e) && IsResizable)
        {
            _isResizing = true;
            _resizeStartY = e.GetPosition(this).Y;
            _resizeStartHeight = ResizableHeight;
            // Capture keeps move and release events arriving while the pointer leaves the group
            // during the drag.
            e.Pointer.Capture(this);
            e.Handled = true;
        }
    }

    private void OnControlPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_isResizing)
        {
            _isResizing = false;
            // Releasing capture ends the drag; ResizableHeight keeps the last clamped value.
            e.Pointer.Capture(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Follows the content's size on every layout pass while auto-fit is on, and stops when it is
    /// turned off.
    /// </summary>
    private void SetupContentSizeMonitoring()
    {
        // The flag keeps each transition to a single subscribe or unsubscribe.
        if (AutoAdjustMaxHeightToContent && !_isMonitoringContentSize)
        {
            LayoutUpdated += OnContentSizeLayoutUpdated;
            _isMonitoringContentSize = true;
        }
        else if (!AutoAdjustMaxHeightToContent && _isMonitoringContentSize)
        {
            LayoutUpdated -= OnContentSizeLayoutUpdated;
            _isMonitoringContentSize = false;
        }
    }

    /// <summary>
    /// Fits the content container to the scroll content's extent, capped by the window space below
    /// the group and raised to at least MinResizableHeight. Example: available 500, extent 340, min
    /// 100 gives 340.
    /// </summary>
    private void OnContentSizeLayoutUpdated(object? sender, EventArgs e)
    {
        if (!AutoAdjustMaxHeightToContent || _scrollableContent == null || _contentContainer == null)
            return;

        try
        {
            var availableHeight = CalculateAvailableVerticalSpace();
            // CalculateAvailableVerticalSpace returns 0 only when there is no window, no transform
            // or an exception; otherwise it returns at least 100.
            if (availableHeight <= 0)
                return;

            // Use the actual content height from the ScrollViewer's Extent
            var contentHeight = _scrollableContent.Extent.Height;
            // An empty or not yet measured extent leaves the height unchanged.
            if (contentHeight <= 0)
                return;

            // Set the container height to match content, clamped to available vertical space
            double newHeight = Math.Max(MinResizableHeight,
                Math.Min(availableHeight, contentHeight));

            // Update the content container height
            if (double.IsNaN(_contentContainer.Height) || Math.Abs(_contentContainer.Height - newHeight) > 1.0)
            {
                // MaxHeight is lifted so a MaxResizableHeight applied by
                // UpdateContentContainerHeight does not cap the fitted height.
                _contentContainer.MaxHeight = double.MaxValue;
                _contentContainer.Height = newHeight;
            }
        }
        catch
        {
            // Ignore errors
        }
    }

    /// <summary>
    /// Window client height minus the group's top in window coordinates, minus the header height
    /// (30 when the header part is missing), minus 20, with a floor of 100. Example: 900 - 300 - 30
    /// - 20 = 550; a group placed at 850 gives a negative result, so 100 is returned.
    /// </summary>
    private double CalculateAvailableVerticalSpace()
    {
        try
        {
            // Get the window/parent container's client height
            var topLevel = this.GetVisualRoot() as TopLevel;
            if (topLevel == null)
                return 0;

            var parentHeight = topLevel.ClientSize.Height;
            var transform = this.TransformToVisual(topLevel);
            if (!transform.HasValue)
                return 0;
            var groupY = transform.Value.Transform(new Point(0, 0)).Y;
            var headerHeight = _headerBackground?.Bounds.Height ?? 30;

            // Available space = parent height - group Y position - header height - some padding
            var available = parentHeight - groupY - headerHeight - 20;
            return Math.Max(100, available);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Enter commits, Escape cancels, and losing focus commits while still editing.
    /// </summary>
    private void SetupHeaderEditEventHandlers()
    {
        if (_headerEditTextBox == null)
            return;

        _headerEditTextBox.KeyDown += OnHeaderEditTextBox_KeyDown;
        _headerEditTextBox.LostFocus += OnHeaderEditTextBox_LostFocus;

        // GetObservable also reports the current value on subscribe, so an edit box that is
        // already visible gets focus too. Posting at Input priority defers the focus until the
        // current visibility change has been processed.
        _headerEditVisibilitySubscription = _headerEditTextBox.GetObservable(IsVisibleProperty)
            .Subscribe(isVisible =>
            {
                if (isVisible && _headerEditTextBox != null)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        _headerEditTextBox.Focus();
                        _headerEditTextBox.SelectAll();
                    }, DispatcherPriority.Input);
                }
            });
    }

    /// <summary>
    /// Disposing the visibility subscription first stops focus requests for a text box that is
    /// about to be replaced.
    /// </summary>
    private void CleanupHeaderEditEventHandlers()
    {
        _headerEditVisibilitySubscription?.Dispose();
        _headerEditVisibilitySubscription = null;

        if (_headerEditTextBox == null)
            return;

        _headerEditTextBox.KeyDown -= OnHeaderEditTextBox_KeyDown;
        _headerEditTextBox.LostFocus -= OnHeaderEditTextBox_LostFocus;
    }

    private void OnHeaderEditTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Handled keeps Enter and Escape from also reaching the text box or its ancestors.
            e.Handled = true;
            CommitHeaderEdit();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelHeaderEdit();
        }
    }

    private void OnHeaderEditTextBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        // After Enter or Escape, IsHeaderEditing is already false, so the focus loss that follows
        // does not commit a second time.
        if (IsHeaderEditing)
        {
            CommitHeaderEdit();
        }
    }

    /// <summary>
    /// Copies the box text (null becomes empty) and ends editing before running the command, so a
    /// LostFocus caused by hiding the box finds editing off.
    /// </summary>
    private void CommitHeaderEdit()
    {
        if (_headerEditTextBox != null)
        {
            EditingHeaderText = _headerEditTextBox.Text ?? string.Empty;
        }
        IsHeaderEditing = false;
        CommitHeaderEditCommand?.Execute(EditingHeaderText);
    }

    /// <summary>
    /// Leaves EditingHeaderText as it was; the cancel command receives null.
    /// </summary>
    private void CancelHeaderEdit()
    {
        IsHeaderEditing = false;
        CancelHeaderEditCommand?.Execute(null);
    }

    /// <summary>
    /// Without a Localization adapter, or when it returns null, the key itself is shown.
    /// </summary>
    private string GetLocalizedString(string key)
        => Localization?.FindLocalizedStringOrReturnTheKey(key) ?? key;
}
