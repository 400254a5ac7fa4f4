/*
 * Templated button that runs its Command on the UI thread while the left button is held on its
 * root border, waits 100 ms, then repeats. Applying a template hooks press and release handlers
 * onto PART_RootBorder. The press handler loops while the shared _pointerCaptured flag is set, and
 * release, capture loss or the border's release handler clear it. _pressId counts presses so each
 * loop can tell whether a newer press has replaced it. One timing provider, shared by every
 * instance, supplies both the UI-thread dispatch and the delay.
 */
using System;
using System.Threading;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Input;
using System.Reactive.Disposables;
using RALBENOR.Data.Logger;
using ICommand = System.Windows.Input.ICommand;
using RALBENOR.Avalonia.Utils;
using RALBENOR.Utils.Extensions;
using Avalonia.Interactivity;
using RALBENOR.Data;

namespace RALBENOR.Avalonia.Views.Controls
{
	/// <summary>
	/// Stand-alone button that, unlike RalbenorButtonBase, repeats its command every 100 ms while the
	/// left button is held.
	/// </summary>
	public class RalbenorFontAwesomeButton : TemplatedControl
	{
		public static readonly DirectProperty<RalbenorFontAwesomeButton, string> FontAwesomeIconNameProperty;

		private string _fontAwesomeIconName;
		
		public static readonly DirectProperty<RalbenorFontAwesomeButton, ICommand> CommandProperty;

		private ICommand _command;

		public static readonly StyledProperty<object> CommandParameterProperty;
		public static readonly StyledProperty<string> TextProperty;
		
		public static readonly StyledProperty<TextDecorationCollection> TextDecorationsProperty;

		private Border? _rootBorder;
		private CompositeDisposable? _rootBorderTappedDisposable;
		private bool _pointerCaptured;
		/// <summary>
		/// Incremented on every press; a running loop compares its saved copy with this value to
		/// see whether it still belongs to the latest press.
		/// </summary>
		private int _pressId;
		/// <summary>
		/// Static and created once in the static constructor, so every instance of this button uses
		/// the same provider.
		/// </summary>
		private static ITimingProvider _timingProvider;
		
		public string FontAwesomeIconName
		{
			get
			{
				return _fontAwesomeIconName;
			}
			set
			{
				SetAndRaise(FontAwesomeIconNameProperty, ref _fontAwesomeIconName, value);
			}
		}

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
		
		static RalbenorFontAwesomeButton()
		{
			FontAwesomeIconNameProperty = AvaloniaProperty.RegisterDirect<RalbenorFontAwesomeButton, string>(
				"FontAwesomeIconName",
				o => o.FontAwesomeIconName,
				(o, v) => o.FontAwesomeIconName = v);
			
			CommandProperty = AvaloniaProperty.RegisterDirect<RalbenorFontAwesomeButton, ICommand>(
				"Command",
				o => o.Command,
				(o, v) => o.Command = v);

			CommandParameterProperty = AvaloniaProperty.Register<RalbenorFontAwesomeButton, object>(nameof(CommandParameter));
			TextProperty = TextBlock.TextProperty.AddOwner<RalbenorFontAwesomeButton>();
			TextDecorationsProperty = TextBlock.TextDecorationsProperty.AddOwner<RalbenorFontAwesomeButton>();
			_timingProvider = new AvaloniaTimingProvider();
			AffectsRender<RalbenorFontAwesomeButton>(BackgroundProperty, BorderBrushProperty, BorderThicknessProperty, 
				FontAwesomeIconNameProperty, ForegroundProperty, TextDecorationsProperty);
			AffectsMeasure<RalbenorFontAwesomeButton>(BorderThicknessProperty);
		}

		protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
		{
			base.OnApplyTemplate(e);
			
			// Old handler subscriptions are disposed before new ones are added, so a re-applied
			// template leaves only one handler per event.
			_rootBorderTappedDisposable?.Dispose();
            _rootBorderTappedDisposable = new();
            
            _rootBorder = e.NameScope.Find<Border>("PART_RootBorder");
            if (_rootBorder is not null)
            {
            	_rootBorder.AddDisposableHandler(PointerPressedEvent, PointerPressedHandler, RoutingStrategies.Direct | RoutingStrategies.Bubble)
	                .AddToCompositeDisposable(_rootBorderTappedDisposable);
				_rootBorder.AddDisposableHandler(PointerReleasedEvent, PointerReleasedHandler, RoutingStrategies.Bubble)
	                .AddToCompositeDisposable(_rootBorderTappedDisposable);
            }
		}


		/// <summary>
		/// Because the handler is async void, an uncaught exception would have no caller to reach;
		/// the catch block logs it instead.
		/// </summary>
		private async void PointerPressedHandler(object? sender, PointerPressedEventArgs e)
		{
		    try {	
		    	
				_pointerCaptured = e.GetCurrentPoint(_rootBorder).Properties.IsLeftButtonPressed;
				// Example: press one saves 1 and loops, a release clears the flag, and press two
				// sets the flag again and saves 2. If loop one is still in its delay, it wakes,
				// finds 1 is not 2, and stops, so only one loop repeats. A right press increments
				// the counter and clears the flag, which ends any running loop without starting a
				// new one.
				var pressId = ++_pressId;
				
		    	// The loop ends when a release or capture-loss handler clears the flag or a newer press starts,
		    	// checked once per pass, so the command always runs at least once per left press.
		    	while (_pointerCaptured && pressId == _pressId)
		    	{
					var rect = Bounds;
					rect.Contains(e.GetCurrentPoint(_rootBorder).Position);
					// ConfigureAwait(true) returns each continuation to the captured context, the
					// same one the pointer handlers that change the flag and counter run on.
					await _timingProvider.ExecuteInUIThreadAsync(() =>
					{
						if (Command?.CanExecute(CommandParameter) == true)
							Command.Execute(CommandParameter);
					}, CancellationToken.None).ConfigureAwait(true);
					// One pass takes the command's run time plus 100 ms, so a one-second hold runs
					// the command about ten times.
					await _timingProvider.DelayAsync(100).ConfigureAwait(true);
		    	}
			} catch (Exception ex) {
				SerilogLogger.Instance.LogException(ex);
			}
		}

		protected override void OnPointerReleased(PointerReleasedEventArgs e)
		{
			base.OnPointerReleased(e);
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
	}
}
