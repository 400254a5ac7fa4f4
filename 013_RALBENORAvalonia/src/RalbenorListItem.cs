/*
 * A reusable list row that shows a name and can switch into an inline rename editor, report
 * selection, expose delete and rename commands, take part in MIDI learn, and start drags from a
 * handle. Styled properties are set by the host, and OnPropertyChanged turns them into
 * pseudo-classes and read-only direct properties for the view. Rename flows from EnterEditMode or
 * an external IsEditing=true, through the TextBox key and focus handlers, into CommitEdit or
 * CancelEdit, which report through the commit and cancel commands. OnLoaded must run before
 * editing or dragging works, because it finds the named parts and attaches their handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using RALBENOR.Avalonia.Localization;
using RALBENOR.Avalonia.Utils;

namespace RALBENOR.Avalonia;

/// <summary>
/// Reusable list item with editing, selection, delete, MIDI learn, and drag/drop features.
/// </summary>
public partial class RalbenorListItem : UserControl
{
    // Core properties
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<RalbenorListItem, string>(nameof(Text), string.Empty);

    public static readonly StyledProperty<bool> IsSelectedProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(IsSelected), false);

    /// <summary>
    /// Setting this to true from anywhere, not only EnterEditMode, copies Text into EditingText and
    /// queues focus on the editor; setting it to false does neither.
    /// </summary>
    public static readonly StyledProperty<bool> IsEditingProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(IsEditing), false);

    /// <summary>
    /// Working copy shown in the editor; after a commit it holds the accepted name, and after a
    /// rejected or cancelled edit it is reset.
    /// </summary>
    public static readonly StyledProperty<string> EditingTextProperty =
        AvaloniaProperty.Register<RalbenorListItem, string>(nameof(EditingText), string.Empty);

    // MIDI learn properties
    public static readonly StyledProperty<bool> IsMidiLearnEnabledProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(IsMidiLearnEnabled), false);

    public static readonly StyledProperty<bool> IsMidiLearnActiveProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(IsMidiLearnActive), false);

    /// <summary>
    /// Toggled by left clicks while MIDI learn is on and enabled, and forced back to false whenever
    /// IsMidiLearnActive turns off.
    /// </summary>
    public static readonly StyledProperty<bool> IsMidiLearnTargetProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(IsMidiLearnTarget), false);

    public static readonly StyledProperty<string> MidiAssignmentProperty =
        AvaloniaProperty.Register<RalbenorListItem, string>(nameof(MidiAssignment), string.Empty);

    /// <summary>
    /// Registered with a getter only, so it is read-only to bindings and changes only through the
    /// private setter.
    /// </summary>
    public static readonly DirectProperty<RalbenorListItem, bool> IsMidiTooltipVisibleProperty =
        AvaloniaProperty.RegisterDirect<RalbenorListItem, bool>(
            nameof(IsMidiTooltipVisible),
            o => o.IsMidiTooltipVisible);
    private bool _isMidiTooltipVisible;

    public static readonly DirectProperty<RalbenorListItem, string> MidiTooltipTextProperty =
        AvaloniaProperty.RegisterDirect<RalbenorListItem, string>(
            nameof(MidiTooltipText),
            o => o.MidiTooltipText);
    /// <summary>
    /// Same placeholder UpdateMidiTooltipText uses for an empty assignment, so the text is
    /// consistent before the first assignment arrives.
    /// </summary>
    private string _midiTooltipText = "---";

    // Drag/drop properties
    public static readonly StyledProperty<bool> IsDraggableProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(IsDraggable), false);

    public static readonly StyledProperty<bool> IsDragOverProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(IsDragOver), false);

    // Rename properties
    public static readonly StyledProperty<bool> IsRenameableProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(IsRenameable), false);

    public static readonly StyledProperty<bool> IsDeleteLockedProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(IsDeleteLocked), false);

    public static readonly StyledProperty<bool> IsDoubleClickRenameLockedProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(IsDoubleClickRenameLocked), false);

    public static readonly StyledProperty<bool> IsDeleteUnavailableProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(IsDeleteUnavailable), false);

    public static readonly StyledProperty<object?> DeleteUnavailableReasonProperty =
        AvaloniaProperty.Register<RalbenorListItem, object?>(nameof(DeleteUnavailableReason), null);

    /// <summary>
    /// Holds DeleteUnavailableReason only while IsDeleteUnavailable is true, otherwise null, so the
    /// view can bind a single value.
    /// </summary>
    public static readonly DirectProperty<RalbenorListItem, object?> DeleteUnavailableReasonShownProperty =
        AvaloniaProperty.RegisterDirect<RalbenorListItem, object?>(
            nameof(DeleteUnavailableReasonShown), o => o.DeleteUnavailableReasonShown);
    private object? _deleteUnavailableReasonShown;

    /// <summary>
    /// True when delete is locked or unavailable; OnDeleteClick also checks it, so both the menu
    /// and the action button honour it.
    /// </summary>
    public static readonly DirectProperty<RalbenorListItem, bool> IsDeleteGreyedOutProperty =
        AvaloniaProperty.RegisterDirect<RalbenorListItem, bool>(
            nameof(IsDeleteGreyedOut), o => o.IsDeleteGreyedOut);
    private bool _isDeleteGreyedOut;

    /// <summary>
    /// True when the handle can actually start a drag (draggable and not mid-edit).
    /// The handle consults this instead of reading <see cref="IsDraggable"/> directly,
    /// so the two can never diverge on edit state.
    /// </summary>
    public bool CanStartDrag => IsDraggable && !IsEditing;

    public static readonly StyledProperty<bool> ShowContextMenuProperty =
        AvaloniaProperty.Register<RalbenorListItem, bool>(nameof(ShowContextMenu), true);

    // Inject a right-edge action cluster (a content slot, so any control fits). Unlike the
    // context menu this works under pointer-transparent layers (WaveformDisplay) and on mobile.
    public static readonly StyledProperty<object?> ActionsProperty =
        AvaloniaProperty.Register<RalbenorListItem, object?>(nameof(Actions));

    // Validation properties for inline editing
    public static readonly StyledProperty<Func<string, bool>?> ValidationFuncProperty =
        AvaloniaProperty.Register<RalbenorListItem, Func<string, bool>?>(nameof(ValidationFunc));

    /// <summary>
    /// Names the edited text must not match; CommitEdit uses the list's own Contains, so with a
    /// List&lt;string&gt; the match is exact and case-sensitive.
    /// </summary>
    public static readonly StyledProperty<IList<string>?> LinkedValuesProperty =
        AvaloniaProperty.Register<RalbenorListItem, IList<string>?>(nameof(LinkedValues));

    public static readonly StyledProperty<string> ValidationMessageProperty =
        AvaloniaProperty.Register<RalbenorListItem, string>(nameof(ValidationMessage), "value is not valid");

    public static readonly StyledProperty<string> ValueNotUniqueMessageProperty =
        AvaloniaProperty.Register<RalbenorListItem, string>(nameof(ValueNotUniqueMessage), "value is not unique");

    // Command properties
    public static readonly StyledProperty<ICommand?> CommitRenameCommandProperty =
        AvaloniaProperty.Register<RalbenorListItem, ICommand?>(nameof(CommitRenameCommand));

    public static readonly StyledProperty<ICommand?> CancelRenameCommandProperty =
        AvaloniaProperty.Register<RalbenorListItem, ICommand?>(nameof(CancelRenameCommand));

    /// <summary>
    /// Run with a null parameter on each left press outside MIDI learn; CanExecute is not
    /// consulted.
    /// </summary>
    public static readonly StyledProperty<ICommand?> SelectCommandProperty =
        AvaloniaProperty.Register<RalbenorListItem, ICommand?>(nameof(SelectCommand));

    // Context menu text properties
    public static readonly StyledProperty<string> RenameTextProperty =
        AvaloniaProperty.Register<RalbenorListItem, string>(nameof(RenameText), "Rename");

    public static readonly StyledProperty<string> DeleteTextProperty =
        AvaloniaProperty.Register<RalbenorListItem, string>(nameof(DeleteText), "Delete");

    // Delete context-menu properties
    // DeleteCommand drives the context menu delete
    // RenameRequestCommand drives the context menu rename
    // These default to null with ShowContextMenu=true, demonstrating that dependent controls
    // hide themselves gracefully when the command is absent.
    public static readonly StyledProperty<ICommand?> DeleteCommandProperty =
        AvaloniaProperty.Register<RalbenorListItem, ICommand?>(nameof(DeleteCommand));

    public static readonly StyledProperty<object?> DeleteCommandParameterProperty =
        AvaloniaProperty.Register<RalbenorListItem, object?>(nameof(DeleteCommandParameter));

    public static readonly StyledProperty<object?> RenameRequestCommandParameterProperty =
        AvaloniaProperty.Register<RalbenorListItem, object?>(nameof(RenameRequestCommandParameter));

    public static readonly StyledProperty<ICommand?> RenameRequestCommandProperty =
        AvaloniaProperty.Register<RalbenorListItem, ICommand?>(nameof(RenameRequestCommand));

    // Events
    public delegate void DragStartedHandler(object sender, PointerEventArgs e);
    /// <summary>
    /// Raised at most once per press on the drag handle, on the first pointer move or exit after
    /// the press, with that event's arguments.
    /// </summary>
    public event DragStartedHandler? DragStarted;

    // Named elements
    private TextBox? _editTextBox;
    /// <summary>
    /// Both parts stay null if the template lacks them; every use checks for null first.
    /// </summary>
    private StackPanel? _dragHandle;
    /// <summary>
    /// Set by a qualifying press on the handle and cleared by release, first move or exit.
    /// </summary>
    private bool _isDragStarted;
    /// <summary>
    /// Name captured by EnterEditMode; CommitEdit restores it into EditingText when the new name is
    /// rejected, falling back to an empty string when it is null.
    /// </summary>
    private string? _preEditText;

    public RalbenorListItem()
    {
        InitializeComponent();

        // Bind context menu text from localization resources so they update
        // when LanguageService.Apply() swaps the ResourceDictionary.
        Bind(RenameTextProperty, this.GetResourceObservable(ControlText.ResourceKey("Rename")), BindingPriority.Style);
        // Style priority means a RenameText or DeleteText set locally or in markup outranks these
        // localized values.
        Bind(DeleteTextProperty, this.GetResourceObservable(ControlText.ResourceKey("Delete")), BindingPriority.Style);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Find named controls
        _editTextBox = this.FindControl<TextBox>("PART_EditTextBox");
        // Without this part no key or focus handling is attached, so edits can only end by setting
        // IsEditing from outside.
        if (_editTextBox != null)
        {
            KeyScope.SetOwnsEditKeys(_editTextBox, true);
            _editTextBox.KeyDown += EditTextBox_KeyDown;
            _editTextBox.LostFocus += EditTextBox_LostFocus;
        }

        _dragHandle = this.FindControl<StackPanel>("PART_DragHandle");
        // Handlers go on the handle only, so pressing elsewhere on the row never starts a drag.
        if (_dragHandle != null)
        {
            _dragHandle.PointerPressed += DragHandle_PointerPressed;
            _dragHandle.PointerMoved += DragHandle_PointerMoved;
            _dragHandle.PointerReleased += DragHandle_PointerReleased;
            _dragHandle.PointerExited += DragHandle_PointerExited;
        }

        // Checked only here on load; changing ShowContextMenu afterwards does not restore or
        // remove the menu.
        if (!ShowContextMenu)
        {
            var border = this.FindControl<Border>("PART_Border");
            if (border != null)
            {
                border.ContextMenu = null;
            }
        }

        // No static pseudo-class seeding here: every element is bound to its model property,
        // which seeds the classes through the symmetric branch in OnPropertyChanged. Seeding
        // statically as well would stack with that binding, leaving the class on after the
        // model (and so the element) had cleared it.
        UpdatePseudoClasses();
    }

    #region Properties

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool IsSelected
    {
        get => GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public bool IsEditing
    {
        get => GetValue(IsEditingProperty);
        set => SetValue(IsEditingProperty, value);
    }

    public string EditingText
    {
        get => GetValue(EditingTextProperty);
        set => SetValue(EditingTextProperty, value);
    }

    public bool IsMidiLearnEnabled
    {
        get => GetValue(IsMidiLearnEnabledProperty);
        set => SetValue(IsMidiLearnEnabledProperty, value);
    }

    public bool IsMidiLearnActive
    {
        get => GetValue(IsMidiLearnActiveProperty);
        set => SetValue(IsMidiLearnActiveProperty, value);
    }

    public bool IsMidiLearnTarget
    {
        get => GetValue(IsMidiLearnTargetProperty);
        set => SetValue(IsMidiLearnTargetProperty, value);
    }

    public string MidiAssignment
    {
        get => GetValue(MidiAssignmentProperty);
        set => SetValue(MidiAssignmentProperty, value);
    }

    public bool IsMidiTooltipVisible
    {
        get => _isMidiTooltipVisible;
        private set => SetAndRaise(IsMidiTooltipVisibleProperty, ref _isMidiTooltipVisible, value);
    }

    public string MidiTooltipText
    {
        get => _midiTooltipText;
        private set => SetAndRaise(MidiTooltipTextProperty, ref _midiTooltipText, value);
    }

    private void UpdateMidiTooltipText()
    {
        // For example, an empty or null assignment shows "---", while "CC 7" is shown unchanged.
        MidiTooltipText = string.IsNullOrEmpty(MidiAssignment) ? "---" : MidiAssignment;
    }

    public bool IsDraggable
    {
        get => GetValue(IsDraggableProperty);
        set => SetValue(IsDraggableProperty, value);
    }

    public bool IsDragOver
    {
        get => GetValue(IsDragOverProperty);
        set => SetValue(IsDragOverProperty, value);
    }

    public bool IsRenameable
    {
        get => GetValue(IsRenameableProperty);
        set => SetValue(IsRenameableProperty, value);
    }

    public bool IsDeleteLocked
    {
        get => GetValue(IsDeleteLockedProperty);
        set => SetValue(IsDeleteLockedProperty, value);
    }

    public bool IsDoubleClickRenameLocked
    {
        get => GetValue(IsDoubleClickRenameLockedProperty);
        set => SetValue(IsDoubleClickRenameLockedProperty, value);
    }

    public bool IsDeleteUnavailable
    {
        get => GetValue(IsDeleteUnavailableProperty);
        set => SetValue(IsDeleteUnavailableProperty, value);
    }

    public object? DeleteUnavailableReason
    {
        get => GetValue(DeleteUnavailableReasonProperty);
        set => SetValue(DeleteUnavailableReasonProperty, value);
    }

    public object? DeleteUnavailableReasonShown
    {
        get => _deleteUnavailableReasonShown;
        private set => SetAndRaise(DeleteUnavailableReasonShownProperty, ref _deleteUnavailableReasonShown, value);
    }

    public bool IsDeleteGreyedOut
    {
        get => _isDeleteGreyedOut;
        private set => SetAndRaise(IsDeleteGreyedOutProperty, ref _isDeleteGreyedOut, value);
    }

    public bool ShowContextMenu
    {
        get => GetValue(ShowContextMenuProperty);
        set => SetValue(ShowContextMenuProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }

    public Func<string, bool>? ValidationFunc
    {
        get => GetValue(ValidationFuncProperty);
        set => SetValue(ValidationFuncProperty, value);
    }

    public IList<string>? LinkedValues
    {
        get => GetValue(LinkedValuesProperty);
        set => SetValue(LinkedValuesProperty, value);
    }

    public string ValidationMessage
    {
        get => GetValue(ValidationMessageProperty);
        set => SetValue(ValidationMessageProperty, value);
    }

    public string ValueNotUniqueMessage
    {
        get => GetValue(ValueNotUniqueMessageProperty);
        set => SetValue(ValueNotUniqueMessageProperty, value);
    }

    public ICommand? CommitRenameCommand
    {
        get => GetValue(CommitRenameCommandProperty);
        set => SetValue(CommitRenameCommandProperty, value);
    }

    public ICommand? CancelRenameCommand
    {
        get => GetValue(CancelRenameCommandProperty);
        set => SetValue(CancelRenameCommandProperty, value);
    }

    public ICommand? SelectCommand
    {
        get => GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }

    public string RenameText
    {
        get => GetValue(RenameTextProperty);
        set => SetValue(RenameTextProperty, value);
    }

    public string DeleteText
    {
        get => GetValue(DeleteTextProperty);
        set => SetValue(DeleteTextProperty, value);
    }

    /// <summary>The same delete command/parameter the context menu uses that run directly;
    /// the action-cluster delete button binds these so it never drifts from the menu.</summary>
    public ICommand? DeleteCommand
    {
        get => GetValue(DeleteCommandProperty);
        set => SetValue(DeleteCommandProperty, value);
    }

    public object? DeleteCommandParameter
    {
        get => GetValue(DeleteCommandParameterProperty);
        set => SetValue(DeleteCommandParameterProperty, value);
    }

    public object? RenameRequestCommandParameter
    {
        get => GetValue(RenameRequestCommandParameterProperty);
        set => SetValue(RenameRequestCommandParameterProperty, value);
    }

    public ICommand? RenameRequestCommand
    {
        get => GetValue(RenameRequestCommandProperty);
        set => SetValue(RenameRequestCommandProperty, value);
    }

    #endregion

    #region Property Change Handling

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Each change recomputes all five pseudo-classes from current values rather than toggling
        // one, so they cannot drift from the properties.
        if (change.Property == IsSelectedProperty ||
            change.Property == IsEditingProperty ||
            change.Property == IsMidiLearnActiveProperty ||
            change.Property == IsMidiLearnEnabledProperty ||
            change.Property == IsMidiLearnTargetProperty ||
            change.Property == IsDragOverProperty)
        {
            UpdatePseudoClasses();
        }

        // DirectProperty can't bind TwoWay with its OneWay companion on the view, so the two
        // read-only presentation properties are derived here from their source properties.
        if (change.Property == IsDeleteLockedProperty ||
            change.Property == IsDeleteUnavailableProperty)
        {
            // For example, locked=false and unavailable=true gives true; both false gives false.
            IsDeleteGreyedOut = IsDeleteLocked || IsDeleteUnavailable;
        }

        if (change.Property == IsDeleteUnavailableProperty ||
            change.Property == DeleteUnavailableReasonProperty)
        {
            // For example, a reason of "in use" with IsDeleteUnavailable=false shows null;
            // flipping unavailable to true shows "in use".
            DeleteUnavailableReasonShown = IsDeleteUnavailable ? DeleteUnavailableReason : null;
        }

        if (change.Property == IsMidiLearnActiveProperty)
        {
            if (!IsMidiLearnActive)
            {
                // Clear target selection when mode ends
                IsMidiLearnTarget = false;
            }
        }

        if (change.Property == IsEditingProperty)
        {
            // Copying Text here also covers edits started by a host binding, not only the context
            // menu or a double-click.
            if (IsEditing)
            {
                // Entering edit mode
                EditingText = Text;
                FocusEditTextBox();
            }
        }

        if (change.Property == MidiAssignmentProperty)
        {
            // Both the tooltip and the tooltip text follow only MidiAssignment changes here.
            UpdateTooltip();
            UpdateMidiTooltipText();
        }

        // Update MIDI tooltip visibility when relevant properties change
        if (change.Property == IsMidiLearnActiveProperty || change.Property == IsMidiLearnEnabledProperty)
        {
            // Visibility depends on both learn flags, so a change to either one recomputes it.
            UpdateMidiTooltipVisibility();
        }
    }

    private void UpdateMidiTooltipVisibility()
    {
        // The tooltip shows only while learn mode is enabled on this item and active at the same
        // time.
        IsMidiTooltipVisible = IsMidiLearnEnabled && IsMidiLearnActive;
    }

    #endregion

    #region Pseudo Classes

    private void UpdatePseudoClasses()
    {
        PseudoClasses.Set(":selected", IsSelected);
        PseudoClasses.Set(":editing", IsEditing);
        // Needs both flags, matching the click rule in OnPointerPressed and the tooltip
        // visibility.
        PseudoClasses.Set(":midi-learn", IsMidiLearnEnabled && IsMidiLearnActive);
        PseudoClasses.Set(":midi-learn-target", IsMidiLearnTarget);
        PseudoClasses.Set(":drag-over", IsDragOver);
    }

    #endregion

    #region Edit Mode

    private void FocusEditTextBox()
    {
        if (_editTextBox == null) return;

        // Runs later at Input priority, after this property-change handler returns; select-all
        // lets typing replace the whole name.
        Dispatcher.UIThread.Post(() =>
        {
            _editTextBox.Focus();
            _editTextBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void OnRenameClick(object? sender, RoutedEventArgs e)
    {
        // When a rename request command is bound it takes over fully: IsRenameable is not checked,
        // and if CanExecute is false nothing happens and no local edit starts.
        if (RenameRequestCommand is { } command)
        {
            if (command.CanExecute(RenameRequestCommandParameter))
                command.Execute(RenameRequestCommandParameter);
            return;
        }

        // Local inline rename is the fallback, and only for renameable items.
        if (!IsRenameable) return;

        EnterEditMode();
    }

    private void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        // The context menu greys out the item when it's locked/unavailable; the action
        // cluster button isn't greyed, so re-check here so it can't bypass the state.
        var param = DeleteCommandParameter;
        // A null command yields null, and null != true, so this one test returns for a missing
        // command, a refusing command or a greyed-out state; Execute below is therefore never
        // called on null.
        if (IsDeleteGreyedOut || DeleteCommand?.CanExecute(param) != true)
            return;

        DeleteCommand.Execute(param);
    }

    private void EnterEditMode()
    {
        // Captured before IsEditing flips, because the IsEditing change handler runs synchronously
        // and the revert path needs the name as it was.
        _preEditText = Text;
        EditingText = Text;
        IsEditing = true;
        // Focus handled in property changed
    }

    #endregion

    #region Pointer Events

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        var point = e.GetCurrentPoint(this);

        // Left presses drive MIDI learn targeting, selection and double-click rename; right
        // presses only matter when no delete command exists.
        if (point.Properties.IsLeftButtonPressed)
        {
            // MIDI learn target selection
            if (IsMidiLearnActive && IsMidiLearnEnabled)
            {
                // In learn mode the click only toggles the target and is handled, so selection and
                // rename do not run.
                IsMidiLearnTarget = !IsMidiLearnTarget;
                e.Handled = true;
                return;
            }

            // Select on single left click
            SelectCommand?.Execute(null);

            // Handle double-click for rename
            if (e.ClickCount == 2 && IsRenameable && !IsDoubleClickRenameLocked && !IsEditing)
            {
                // Needs ClickCount 2, renameable, not locked against double-click, and not already
                // editing; the first click of the pair has already run SelectCommand.
                EnterEditMode();
                e.Handled = true;
                return;
            }
        }
        else if (point.Properties.IsRightButtonPressed)
        {
            // Swallow the right-click when there is no delete command
            if (DeleteCommand == null)
            {
                // Marked handled so the press does not bubble to ancestor handlers when there is
                // nothing to delete.
                e.Handled = true;
                return;
            }
        }
    }

    #endregion

    #region Drag Handle Events

    private void DragHandle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Uses CanStartDrag, so a press while editing arms nothing and the handle acts as plain
        // content.
        if (point.Properties.IsLeftButtonPressed && CanStartDrag)
        {
            _isDragStarted = true;
            e.Handled = true;
        }
    }

    private void DragHandle_PointerMoved(object? sender, PointerEventArgs e)
    {
        // No movement threshold: the first move after an armed press starts the drag, and clearing
        // the flag first means one drag per press.
        if (_isDragStarted)
        {
            _isDragStarted = false;
            DragStarted?.Invoke(this, e);
        }
    }

    private void DragHandle_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A press and release with no movement in between never raises DragStarted.
        _isDragStarted = false;
    }

    private void DragHandle_PointerExited(object? sender, PointerEventArgs e)
    {
        // Leaving the handle while armed also starts the drag, so a quick move past the handle
        // edge is not lost.
        if (_isDragStarted)
        {
            _isDragStarted = false;
            DragStarted?.Invoke(this, e);
        }
    }

    #endregion

    #region Inline Editing

    private void EditTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Mark handled so the event doesn't become a TopLevel accelerator the
            // moment this TextBox leaves the tree. CommitEdit may tear the editor
            // down, and an unhandled Enter then escapes to the window and fires a
            // Play/Stop/default-bearing button anywhere on it.
            e.Handled = true;
            CommitEdit();
        }
        else if (e.Key == Key.Escape)
        {
            // Handled for the same reason as Enter, so Escape closes only the editor and does not
            // reach the window.
            e.Handled = true;
            CancelEdit();
        }
        else if (Views.Controls.InlineEditKeys.StaysInTheBox(e.Key))
        {
            // Space/Left/Right/Home/End (and NumPad Enter) must not escape to the
            // parent list, which binds Space to play/pause.
            e.Handled = true;
        }
    }

    private void EditTextBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        // Commit on lost focus (only when still in edit mode; fires once per edit
        // since commit/cancel sets IsEditing=false, preventing re-entrancy).
        if (IsEditing)
        {
            // After a commit or cancel IsEditing is already false, so a later focus loss does
            // nothing.
            CommitEdit();
        }
    }

    private void CommitEdit()
    {
        // Guards against a second call, since Enter commits and the resulting focus loss calls
        // this again.
        if (!IsEditing) return;

        // Reads the live TextBox text, not EditingText, so whatever was typed is judged even if
        // the binding has not pushed it yet.
        var newText = _editTextBox?.Text ?? string.Empty;

        // Validation
        if (string.IsNullOrWhiteSpace(newText) ||
            (ValidationFunc != null && !ValidationFunc(newText)))
        {
            // Invalid, revert
            IsEditing = false;
            // Blank, whitespace-only or rejected input leaves edit mode with no command run and
            // Text unchanged; for example "   " is rejected.
            EditingText = _preEditText ?? string.Empty;
            return;
        }

        // Check uniqueness
        if (LinkedValues != null && LinkedValues.Contains(newText))
        {
            // Not unique, revert
            IsEditing = false;
            // A duplicate is rejected the same way; if the unchanged name is in LinkedValues,
            // committing it also reverts.
            EditingText = _preEditText ?? string.Empty;
            return;
        }

        // Commit
        EditingText = newText;
        // EditingText is set before edit mode ends, so anything reacting to IsEditing=false sees
        // the accepted name.
        IsEditing = false;

        // The new name is passed as the parameter and CanExecute is not consulted; the host
        // updates Text through its own binding.
        CommitRenameCommand?.Execute(EditingText);

        // Update Text if no command bound (standalone usage)
        if (CommitRenameCommand == null)
        {
            // SetCurrentValue changes Text without removing a binding on it, so a later-bound
            // source can still update the row.
            SetCurrentValue(TextProperty, EditingText);
        }
    }

    private void CancelEdit()
    {
        IsEditing = false;
        // Cancel reverts to the current Text rather than to _preEditText, then notifies the host
        // with a null parameter.
        EditingText = Text; // Revert
        CancelRenameCommand?.Execute(null);
    }

    #endregion

    #region Tooltip

    private void UpdateTooltip()
    {
        // Shows "MIDI: " plus the assignment only when learn is enabled and an assignment exists,
        // otherwise clears the tooltip; it is recomputed only when MidiAssignment changes.
        if (IsMidiLearnEnabled && !string.IsNullOrEmpty(MidiAssignment))
        {
            ToolTip.SetTip(this, $"MIDI: {MidiAssignment}");
        }
        else
        {
            ToolTip.SetTip(this, null);
        }
    }

    #endregion
}
