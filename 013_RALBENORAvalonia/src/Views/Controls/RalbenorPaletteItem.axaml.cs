/*
 * A palette tile that shows a name, an optional swatch and family icons, and forwards user actions
 * to commands bound by its owner. Changes to its styled properties flow through OnPropertyChanged,
 * which refreshes the pseudo-classes used by styles, recomputes the tooltip, or opens the inline
 * rename box. A left press sets _pressed, and the matching release runs one of three commands
 * chosen by the modifier keys. Rename starts when IsEditing turns true and ends in CommitEdit on
 * Enter or focus loss, or in a plain cancel on Escape. OnLoaded must run before the edit box can
 * be focused or read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using RALBENOR.Avalonia.Automation;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Avalonia.ViewModels;
using RALBENOR.Data.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace RALBENOR.Avalonia.Views.Controls
{
	[PseudoClasses(":lit", ":partial", ":greyed", ":editing", ":dragging",
		":has-swatch", ":picked")]
	public partial class RalbenorPaletteItem : UserControl, IReorderableTile, ISelectedLook
	{
		public static readonly StyledProperty<bool> IsPickedProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, bool>(nameof(IsPicked));

		public static readonly StyledProperty<string?> SummaryProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, string?>(nameof(Summary));

		public static readonly StyledProperty<ICommand?> TogglePickCommandProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, ICommand?>(nameof(TogglePickCommand));

		public static readonly StyledProperty<ICommand?> PickRangeCommandProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, ICommand?>(nameof(PickRangeCommand));

		public static readonly StyledProperty<IReadOnlyList<string>?> FamilyIconsProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, IReadOnlyList<string>?>(nameof(FamilyIcons));

		public static readonly StyledProperty<string> TextProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, string>(nameof(Text), string.Empty);

		public static readonly StyledProperty<global::Avalonia.Media.IBrush?> SwatchProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, global::Avalonia.Media.IBrush?>(nameof(Swatch));

		public static readonly StyledProperty<PaletteTileState> StateProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, PaletteTileState>(nameof(State));

		public static readonly StyledProperty<bool> IsEditingProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, bool>(nameof(IsEditing));

		public static readonly StyledProperty<string> EditingTextProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, string>(nameof(EditingText), string.Empty);

		public const int MaxNameLength = 32;

		public static readonly StyledProperty<bool> IsDraggableProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, bool>(nameof(IsDraggable));

		public bool IsDraggable
		{
			get => GetValue(IsDraggableProperty);
			set => SetValue(IsDraggableProperty, value);
		}

		public static readonly StyledProperty<bool> IsDraggingProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, bool>(nameof(IsDragging));

		public bool IsPicked
		{
			get => GetValue(IsPickedProperty);
			set => SetValue(IsPickedProperty, value);
		}

		/// <summary>
		/// Extra text shown in the tooltip beside the display text.
		/// </summary>
		public string? Summary
		{
			get => GetValue(SummaryProperty);
			set => SetValue(SummaryProperty, value);
		}

		/// <summary>
		/// Runs on a click with the platform's primary modifier held, as
		/// resolved by <see cref="PlatformShortcuts"/>.
		/// </summary>
		public ICommand? TogglePickCommand
		{
			get => GetValue(TogglePickCommandProperty);
			set => SetValue(TogglePickCommandProperty, value);
		}

		/// <summary>
		/// Runs on a Shift+click.
		/// </summary>
		public ICommand? PickRangeCommand
		{
			get => GetValue(PickRangeCommandProperty);
			set => SetValue(PickRangeCommandProperty, value);
		}

		public string Text
		{
			get => GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		/// <summary>The colour drawn on PART_Swatch; null when the tile
		/// draws no swatch.</summary>
		public global::Avalonia.Media.IBrush? Swatch
		{
			get => GetValue(SwatchProperty);
			set => SetValue(SwatchProperty, value);
		}

		public IReadOnlyList<string>? FamilyIcons
		{
			get => GetValue(FamilyIconsProperty);
			set => SetValue(FamilyIconsProperty, value);
		}

		public PaletteTileState State
		{
			get => GetValue(StateProperty);
			set => SetValue(StateProperty, value);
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

		/// <summary>
		/// A tile being renamed cannot start a drag, even when IsDraggable is true.
		/// </summary>
		public bool CanStartDrag => IsDraggable && !IsEditing;

		public bool IsDragging
		{
			get => GetValue(IsDraggingProperty);
			set => SetValue(IsDraggingProperty, value);
		}

		/// <summary>
		/// Set only by a left press made while not editing, and cleared on every release and on
		/// capture loss. A release runs a command only when this flag is set, so a release whose
		/// press happened elsewhere does nothing.
		/// </summary>
		private bool _pressed;

		/// <summary>
		/// Looked up in OnLoaded and null before then, so FocusEditTextBox and CommitEdit check it
		/// before use.
		/// </summary>
		private TextBox? _editTextBox;

		public ICommand? ApplyCommand
		{
			get => GetValue(ApplyCommandProperty);
			set => SetValue(ApplyCommandProperty, value);
		}

		public ICommand? UpdateCommand
		{
			get => GetValue(UpdateCommandProperty);
			set => SetValue(UpdateCommandProperty, value);
		}

		public ICommand? UnlinkCommand
		{
			get => GetValue(UnlinkCommandProperty);
			set => SetValue(UnlinkCommandProperty, value);
		}

		public bool CanUnlink
		{
			get => GetValue(CanUnlinkProperty);
			set => SetValue(CanUnlinkProperty, value);
		}

		public string UnlinkText
		{
			get => GetValue(UnlinkTextProperty);
			set => SetValue(UnlinkTextProperty, value);
		}

		/// <summary>
		/// Committed when the inline rename edit closes, with the edited
		/// text. The edit closes on Enter or focus loss; Escape backs out
		/// without committing.
		/// </summary>
		public ICommand? CommitRenameCommand
		{
			get => GetValue(CommitRenameCommandProperty);
			set => SetValue(CommitRenameCommandProperty, value);
		}

		public ICommand? DeleteCommand
		{
			get => GetValue(DeleteCommandProperty);
			set => SetValue(DeleteCommandProperty, value);
		}

		public string UpdateText
		{
			get => GetValue(UpdateTextProperty);
			set => SetValue(UpdateTextProperty, value);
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

		public static readonly StyledProperty<ICommand?> ApplyCommandProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, ICommand?>(nameof(ApplyCommand));

		public static readonly StyledProperty<ICommand?> UpdateCommandProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, ICommand?>(nameof(UpdateCommand));

		public static readonly StyledProperty<ICommand?> UnlinkCommandProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, ICommand?>(nameof(UnlinkCommand));

		/// <summary>Shows the unlink entry in the context menu.</summary>
		public static readonly StyledProperty<bool> CanUnlinkProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, bool>(nameof(CanUnlink));

		public static readonly StyledProperty<string> UnlinkTextProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, string>(nameof(UnlinkText),
				"Unlink selection");

		public static readonly StyledProperty<ICommand?> CommitRenameCommandProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, ICommand?>(nameof(CommitRenameCommand));

		public static readonly StyledProperty<ICommand?> DeleteCommandProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, ICommand?>(nameof(DeleteCommand));

		public static readonly StyledProperty<string> UpdateTextProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, string>(nameof(UpdateText),
				"Update palette");

		public static readonly StyledProperty<string> RenameTextProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, string>(nameof(RenameText), "Rename");

		public static readonly StyledProperty<string> DeleteTextProperty =
			AvaloniaProperty.Register<RalbenorPaletteItem, string>(nameof(DeleteText), "Delete");

		public RalbenorPaletteItem()
		{
			InitializeComponent();
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			var size = base.ArrangeOverride(finalSize);
			// Whether the display text is trimmed is only known once it has
			// been laid out, so the tip is refreshed here.
			UpdateTip();
			return size;
		}

		protected override void OnLoaded(RoutedEventArgs e)
		{
			base.OnLoaded(e);
			// Handlers are removed before being added so that loading the control again does not
			// subscribe twice. A double subscription would run CommitEdit twice for one Enter.
			_editTextBox = this.FindControl<TextBox>("PART_EditTextBox");
			if (_editTextBox is not null)
			{
				_editTextBox.KeyDown -= EditTextBox_KeyDown;
				_editTextBox.LostFocus -= EditTextBox_LostFocus;
				_editTextBox.KeyDown += EditTextBox_KeyDown;
				_editTextBox.LostFocus += EditTextBox_LostFocus;
			}
			// Covers the case where the tile is created with State already
			// set: PropertyChanged only fires on later changes, and the
			// initial state needs its lit/partial/greyed pseudo-class too
			// rather than relying on the first edit to catch it up.
			UpdatePseudoClasses();
		}

		/// <summary>
		/// textFits is true when the display text is visible and at least one laid-out line was
		/// collapsed, meaning the text was trimmed. For example, with Text "Warm greys" and Summary
		/// "12 colours", trimmed text gives "Warm greys · 12 colours" and untrimmed text gives "12
		/// colours". Untrimmed text with an empty Summary gives null, which clears the tip.
		/// </summary>
		private void UpdateTip()
		{
			var displayText = this.FindControl<TextBlock>("PART_DisplayText");
			var textFits =
				displayText is { IsVisible: true } &&
				displayText.TextLayout.TextLines.Any(static line => line.HasCollapsed);
			var display = textFits && !string.IsNullOrEmpty(Summary)
				? $"{Text} · {Summary}"
				: textFits ? Text : Summary;
			var tip = string.IsNullOrEmpty(display) ? null : display;
			// The tip is only written when it differs, because this runs on every arrange pass.
			if (!Equals(ToolTip.GetTip(this), tip))
			{
				ToolTip.SetTip(this, tip);
			}
		}

		/// <summary>
		/// Reports the picked state as the selected look.
		/// </summary>
		bool ISelectedLook.LooksSelected => IsPicked;

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);
			if (change.Property == StateProperty
				|| change.Property == IsEditingProperty
				|| change.Property == IsDraggingProperty
				|| change.Property == SwatchProperty
				|| change.Property == IsPickedProperty)
			{
				UpdatePseudoClasses();
			}

			if (change.Property == TextProperty || change.Property == SummaryProperty)
			{
				UpdateTip();
			}

			// Runs only when editing turns on, whatever set it. It seeds the box with the current
			// name and moves focus there.
			if (change.Property == IsEditingProperty && IsEditing)
			{
				EditingText = Text;
				FocusEditTextBox();
			}
		}

		/// <summary>
		/// Each pseudo-class is set or cleared on every call, so stale classes never remain. A
		/// State other than Lit, Partial or Greyed leaves all three of those classes cleared.
		/// </summary>
		private void UpdatePseudoClasses()
		{
			PseudoClasses.Set(":lit", State == PaletteTileState.Lit);
			PseudoClasses.Set(":partial", State == PaletteTileState.Partial);
			PseudoClasses.Set(":greyed", State == PaletteTileState.Greyed);
			PseudoClasses.Set(":editing", IsEditing);
			PseudoClasses.Set(":dragging", IsDragging);
			PseudoClasses.Set(":has-swatch", Swatch is not null);
			PseudoClasses.Set(":picked", IsPicked);
		}

		protected override void OnPointerPressed(PointerPressedEventArgs e)
		{
			base.OnPointerPressed(e);
			var pt = e.GetCurrentPoint(this).Properties;
			// A left press during an edit is not recorded, so clicking inside the rename box never
			// applies the palette.
			if (pt.IsLeftButtonPressed && !IsEditing)
			{
				_pressed = true;
				return;
			}

			if (pt.IsRightButtonPressed)
			{
				// Marking a right press as handled stops it from routing on to ancestors'
				// handlers.
				e.Handled = true;
			}
		}

		protected override void OnPointerReleased(PointerReleasedEventArgs e)
		{
			base.OnPointerReleased(e);
			// Skipped while dragging, so dropping a reordered tile does not also apply it.
			if (_pressed && !IsDragging)
			{
				// The primary modifier is tested first, so it wins even when Shift is also held.
				// Shift alone gives PickRangeCommand, and a plain click gives ApplyCommand. The
				// chosen command receives a null parameter and is skipped if it is null or
				// CanExecute returns false.
				var toggle =
					PlatformShortcuts.HasPrimary(e.KeyModifiers)
					? TogglePickCommand
					: (e.KeyModifiers.HasFlag(KeyModifiers.Shift)
						? PickRangeCommand
						: ApplyCommand);
				if (toggle?.CanExecute(null) is true)
				{
					toggle.Execute(null);
				}
			}

			// Cleared even when no command ran, so each press gets at most one release action.
			_pressed = false;
		}

		protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
		{
			// Capture dropped before release ended the sequence (another drag,
			// or the window losing input) — the stale flag must not let the
			// next plain release run an apply this sequence never began.
			base.OnPointerCaptureLost(e);
			_pressed = false;
		}
		/// <summary>
		/// The three command handlers below (update, unlink, delete) pass a null parameter and do
		/// nothing unless the command exists and CanExecute allows it.
		/// </summary>
		private void OnUpdateClick(object? sender, RoutedEventArgs e)
		{
			if (UpdateCommand?.CanExecute(null) is true)
			{
				UpdateCommand.Execute(null);
			}
		}

		private void OnUnlinkClick(object? sender, RoutedEventArgs e)
		{
			if (UnlinkCommand?.CanExecute(null) is true)
			{
				UnlinkCommand.Execute(null);
			}
		}

		private void OnRenameClick(object? sender, RoutedEventArgs e)
		{
			// OnPropertyChanged seeds EditingText from Text again once IsEditing turns true.
			EditingText = Text;
			IsEditing = true;
		}

		private void OnDeleteClick(object? sender, RoutedEventArgs e)
		{
			if (DeleteCommand?.CanExecute(null) is true)
			{
				DeleteCommand.Execute(null);
			}
		}

		/// <summary>
		/// A missing box means the control has not loaded yet, so focusing is skipped.
		/// </summary>
		private void FocusEditTextBox()
		{
			if (_editTextBox is null)
			{
				return;
			}

			// Posted at Input priority, so focusing and selecting all happen on a later dispatcher
			// pass rather than inside the property-change handling that requested them.
			Dispatcher.UIThread.Post(() =>
			{
				_editTextBox.Focus();
				_editTextBox.SelectAll();
			}, global::Avalonia.Threading.DispatcherPriority.Input);
		}

		private void EditTextBox_KeyDown(object? sender, KeyEventArgs e)
		{
			// Enter is marked handled so the key does not route further once the edit commits.
			if (e.Key == Key.Enter)
			{
				e.Handled = true;
				CommitEdit();
			}
			else if (e.Key == Key.Escape)
			{
				e.Handled = true;
				// IsEditing is cleared before anything else, so the focus loss that follows finds
				// editing off and does not commit. EditingText is then reset so the abandoned text
				// is dropped.
				IsEditing = false;
				EditingText = Text;
			}
		}

		private void EditTextBox_LostFocus(object? sender, RoutedEventArgs e)
		{
			// Focus loss commits only while an edit is open, which prevents a second commit after
			// Enter or Escape has already closed it.
			if (IsEditing)
			{
				CommitEdit();
			}
		}

		private void CommitEdit()
		{
			// Guards against a double commit, for example Enter followed by the focus loss it
			// triggers.
			if (!IsEditing)
			{
				return;
			}

			if (_editTextBox is not null)
			{
				// The name is read directly from the box, and a null box text becomes an empty
				// string. No trimming or length check happens here.
				EditingText = _editTextBox.Text ?? string.Empty;
			}

			// IsEditing is cleared before the command runs, so any focus change the command causes
			// cannot commit the same edit again.
			IsEditing = false;
			// The edited name is passed as the command parameter for both CanExecute and Execute.
			if (CommitRenameCommand?.CanExecute(EditingText) is true)
			{
				CommitRenameCommand.Execute(EditingText);
			}
		}
	}
}
