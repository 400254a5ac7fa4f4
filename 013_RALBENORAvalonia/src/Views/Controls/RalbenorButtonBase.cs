/*
 * Abstract templated button that runs its Command the moment the left mouse button goes down on
 * the template's root border, and exposes its style, mode and toggle state to styles as
 * pseudo-classes. Applying a template hooks press and release handlers onto PART_RootBorder. Those
 * handlers share the _pointerCaptured flag: presses set it, and releases or capture loss clear it.
 * Changes to Style, Mode and ToggleState go through OnPropertyChanged into the SetPseudoClasses
 * overloads, while IsToggled drives ToggleState in one direction only. Toggle and SetToggleState
 * change IsToggled only while Mode is Toggle.
 */
using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Utilities;
using Avalonia.Interactivity;
using Avalonia.Input;
using System.Reactive.Disposables;
using RALBENOR.Data.Logger;
using RALBENOR.Utils.Extensions;

namespace RALBENOR.Avalonia.Views.Controls
{
	public abstract class RalbenorButtonBase : TemplatedControl
	{
		/// <summary>
		/// Direct property backed by _command, so reads bypass the styled value store and only the
		/// setter raises a change.
		/// </summary>
		public static readonly DirectProperty<RalbenorButtonBase, ICommand> CommandProperty;

		private ICommand _command;

		public static readonly StyledProperty<object> CommandParameterProperty;
		public static readonly StyledProperty<RalbenorButtonStyle> StyleProperty;
		public static readonly StyledProperty<RalbenorButtonMode> ModeProperty;
		public static readonly StyledProperty<RalbenorToggleState> ToggleStateProperty;
		/// <summary>
		/// IsToggled is a direct property over _isToggled that it mirrors into ToggleState; setting
		/// ToggleState directly leaves IsToggled unchanged.
		/// </summary>
		public static readonly DirectProperty<RalbenorButtonBase, bool> IsToggledProperty;
		private bool _isToggled;
		public static readonly StyledProperty<string> TextProperty;
		
		public static readonly StyledProperty<TextDecorationCollection> TextDecorationsProperty;
		
		public static readonly StyledProperty<HorizontalAlignment> HorizontalContentAlignmentProperty;
		
		public static readonly StyledProperty<VerticalAlignment> VerticalContentAlignmentProperty;
		
		public static readonly StyledProperty<CornerRadius> CornerRadiusProperty;

		/// <summary>
		/// Border named PART_RootBorder in the current template. It is null when the template has
		/// none, in which case no press handler is attached and a press never runs the command.
		/// </summary>
		private Border? _rootBorder;
		/// <summary>
		/// Holds the handler subscriptions on the current root border so that applying a new
		/// template can drop them all at once.
		/// </summary>
		private CompositeDisposable? _rootBorderTappedDisposable;
		private bool _pointerCaptured;

		
		public ICommand Command
		{
			get
			{
				return _command;
			}
			set
			{
				SetAndRaise(CommandProperty, ref _command, value);
			}
		}

		public object? CommandParameter
		{
			get => GetValue(CommandParameterProperty);
			set => SetValue(CommandParameterProperty, value);
		}

		public RalbenorButtonStyle Style
		{
			get => GetValue(StyleProperty);
			set => SetValue(StyleProperty, value);
		}

		public RalbenorButtonMode Mode
		{
			get => GetValue(ModeProperty);
			set => SetValue(ModeProperty, value);
		}

		public RalbenorToggleState ToggleState
		{
			get => GetValue(ToggleStateProperty);
			set => SetValue(ToggleStateProperty, value);
		}

		public bool IsToggled
		{
			get => _isToggled;
			set
			{
				// SetAndRaise returns false when the value is unchanged, so repeated assignments
				// neither raise a change nor touch ToggleState. Example: going from false to true
				// sets ToggleState to On, which then sets :on and clears :off.
				if (SetAndRaise(IsToggledProperty, ref _isToggled, value))
				{
					var toggleState = value ? RalbenorToggleState.On : RalbenorToggleState.Off;
					
					if (ToggleState != toggleState)
						SetValue(ToggleStateProperty, toggleState);
				}
			}
		}
		
		public string Text
		{
			get => GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		
		public TextDecorationCollection TextDecorations
		{
			get => GetValue(TextDecorationsProperty);
			set => SetValue(TextDecorationsProperty, value);
		}
		
		public HorizontalAlignment HorizontalContentAlignment
		{
			get => GetValue(HorizontalContentAlignmentProperty); 
			set => SetValue(HorizontalContentAlignmentProperty, value); 
		}
		
		public VerticalAlignment VerticalContentAlignment
		{
			get => GetValue(VerticalContentAlignmentProperty); 
			set => SetValue(VerticalContentAlignmentProperty, value); 
		}
		
		public CornerRadius CornerRadius
		{
			get => GetValue(CornerRadiusProperty); 
			set => SetValue(CornerRadiusProperty, value); 
		}
		
		static RalbenorButtonBase()
		{
			CommandProperty = AvaloniaProperty.RegisterDirect<RalbenorButtonBase, ICommand>(
				"Command",
				o => o.Command,
				(o, v) => o.Command = v);

			CommandParameterProperty = AvaloniaProperty.Register<RalbenorButtonBase, object>(nameof(CommandParameter));
			StyleProperty = AvaloniaProperty.Register<RalbenorButtonBase, RalbenorButtonStyle>(nameof(Style), RalbenorButtonStyle.Dark);
			ModeProperty = AvaloniaProperty.Register<RalbenorButtonBase, RalbenorButtonMode>(nameof(Mode), RalbenorButtonMode.Button);
			ToggleStateProperty = AvaloniaProperty.Register<RalbenorButtonBase, RalbenorToggleState>(nameof(ToggleState), RalbenorToggleState.Off);
			IsToggledProperty = AvaloniaProperty.RegisterDirect<RalbenorButtonBase, bool>(nameof(IsToggled), o => o.IsToggled, (o, v) => o.IsToggled = v);
			TextProperty = TextBlock.TextProperty.AddOwner<RalbenorButtonBase>();
			TextDecorationsProperty = TextBlock.TextDecorationsProperty.AddOwner<RalbenorButtonBase>();
			HorizontalContentAlignmentProperty = ContentControl.HorizontalContentAlignmentProperty.AddOwner<RalbenorButtonBase>();
			VerticalContentAlignmentProperty = ContentControl.VerticalContentAlignmentProperty.AddOwner<RalbenorButtonBase>();
			CornerRadiusProperty = Border.CornerRadiusProperty.AddOwner<RalbenorButtonBase>();
			AffectsRender<RalbenorButtonBase>(BackgroundProperty, BorderBrushProperty, BorderThicknessProperty,
				ForegroundProperty, TextDecorationsProperty, CornerRadiusProperty, HorizontalContentAlignmentProperty,
				VerticalContentAlignmentProperty, StyleProperty, ModeProperty, ToggleStateProperty, IsToggledProperty );
			// Border thickness and padding change the control's size, so they trigger a new
			// measure, not only a redraw.
			AffectsMeasure<RalbenorButtonBase>(BorderThicknessProperty, PaddingProperty);
		}

		public RalbenorButtonBase()
		{
			// Default values do not raise OnPropertyChanged, so the pseudo-classes are set here
			// once from the defaults. With Dark, Button and Off, the control starts with :dark and
			// :off set and :toggle cleared.
			SetPseudoClasses(GetValue(StyleProperty));
			SetPseudoClasses(GetValue(ModeProperty));
			SetPseudoClasses(GetValue(ToggleStateProperty));
		}

		protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
		{
			base.OnApplyTemplate(e);
			
			// Disposing the old subscriptions before subscribing again keeps a re-templated
			// control from also running the command through handlers left on the previous border.
			_rootBorderTappedDisposable?.Dispose();
            _rootBorderTappedDisposable = new();
            
            _rootBorder = e.NameScope.Find<Border>("PART_RootBorder");
            if (_rootBorder is not null)
            {
            	// Direct plus Bubble routing lets presses on the border itself and on any element
            	// inside it reach this handler.
            	_rootBorder.AddDisposableHandler(PointerPressedEvent, PointerPressedHandler, RoutingStrategies.Direct | RoutingStrategies.Bubble)
	                .AddToCompositeDisposable(_rootBorderTappedDisposable);
				_rootBorder.AddDisposableHandler(PointerReleasedEvent, PointerReleasedHandler, RoutingStrategies.Bubble)
	                .AddToCompositeDisposable(_rootBorderTappedDisposable);
            }
		}


		private void PointerPressedHandler(object? sender, PointerPressedEventArgs e)
		{
			try {			
				// Only a left press sets the flag; a right or middle press leaves it false, and
				// the command is skipped.
				_pointerCaptured = e.GetCurrentPoint(_rootBorder).Properties.IsLeftButtonPressed;

				// The command runs on press, not on release, and only when CanExecute returns true
				// for the current CommandParameter; a null Command does nothing.
				if (_pointerCaptured && Command?.CanExecute(CommandParameter) == true)
				{
					Command.Execute(CommandParameter);
				}
				
			} catch (Exception ex) {
				// Exceptions from CanExecute or Execute are logged here instead of escaping the
				// pointer event.
				SerilogLogger.Instance.LogException(ex);
			}
		}

		protected override void OnPointerReleased(PointerReleasedEventArgs e)
		{
			base.OnPointerReleased(e);
			// This and the next two handlers clear the flag on release, on capture loss and on a
			// release bubbling up from the border, covering releases seen by the control and by
			// the border.
			_pointerCaptured = false;
		}
		
		protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
		{
			base.OnPointerCaptureLost(e);
			_pointerCaptured = false;
		}
		
		private void PointerReleasedHandler(object? sender, RoutedEventArgs e)
		{
			_pointerCaptured = false;
		}

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
		{
			base.OnPropertyChanged(change);

			if (change.Property == StyleProperty)
			{
				var style = change.GetNewValue<RalbenorButtonStyle>();
				SetPseudoClasses(style);
				return;
			}
			
			if (change.Property == ModeProperty)
			{
				var mode = change.GetNewValue<RalbenorButtonMode>();
				SetPseudoClasses(mode);
				return;
			}
			
			if (change.Property == ToggleStateProperty)
			{
				var state = change.GetNewValue<RalbenorToggleState>();
				SetPseudoClasses(state);
				return;
			}

			if (change.Property == IsToggledProperty)
			{
				var isToggled = change.GetNewValue<bool>();
				// Reached when IsToggled changes; setting ToggleState here in turn raises its own
				// change, which updates the :on and :off pseudo-classes.
				ToggleState = isToggled ? RalbenorToggleState.On : RalbenorToggleState.Off;
			}
		}

		protected void SetPseudoClasses(RalbenorToggleState toggleState)
		{
			// Both pseudo-classes are set from the same value, so at most one of :on and :off
			// holds; any other value clears both.
			PseudoClasses.Set(":on", toggleState == RalbenorToggleState.On);
			PseudoClasses.Set(":off", toggleState == RalbenorToggleState.Off);
		}

		protected void SetPseudoClasses(RalbenorButtonMode mode)
		{
			PseudoClasses.Set(":toggle", mode == RalbenorButtonMode.Toggle);
		}

		protected void SetPseudoClasses(RalbenorButtonStyle style)
		{
			// Each style maps to one pseudo-class; Action, for example, sets :action and clears
			// :dark and :tile.
			PseudoClasses.Set(":dark", style == RalbenorButtonStyle.Dark);
			PseudoClasses.Set(":action", style == RalbenorButtonStyle.Action);
			PseudoClasses.Set(":tile", style == RalbenorButtonStyle.Tile);
		}
		
		public void Toggle()
		{
			// In Button mode the call is ignored and IsToggled keeps its value.
			if (Mode == RalbenorButtonMode.Toggle)
			{
				IsToggled = !IsToggled;
			}
			
		}
		
		public void SetToggleState(bool isToggled)
		{
			if (Mode == RalbenorButtonMode.Toggle)
			{
				IsToggled = isToggled;
			}
		}
	}
}
