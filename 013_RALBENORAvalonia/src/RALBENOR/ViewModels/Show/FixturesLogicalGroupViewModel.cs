using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Diagnostics;
using RALBENOR.Avalonia;
using RALBENOR.Data;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Midi;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Services;
using RALBENOR.Data.ViewModels;
using RALBENOR.Utils;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Splat;
using System.Collections.Immutable;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace RALBENOR.ViewModels.Show;

public sealed partial class FixturesLogicalGroupViewModel : ReactiveObject, IFixturesLogicalGroupViewModel, IMemento<FixturesLogicalGroupState>, ISelectionDisplay, IDisposable
{
	private readonly IRalbenorAvaloniaFabric _ralbenorAvaloniaFabric;

	private readonly CompositeDisposable _disposables = [];

	[Reactive] private Guid _id;
	[Reactive] private string _name = string.Empty;

	/// <summary>
	/// Fallback header background used when no group color is set.
	/// </summary>
	private static readonly ImmutableSolidColorBrush DefaultHeaderBrush =
		new(Color.FromRgb(41, 42, 44));

	/// <summary>
	/// Fallback header foreground used when the group is selected.
	/// </summary>
	private static readonly ImmutableSolidColorBrush DefaultAccentLightBrush =
		new(Color.Parse("#4caad9"));

	private static readonly ImmutableSolidColorBrush DefaultTextPrimaryBrush =
		new(Colors.White);

	private static readonly ImmutableSolidColorBrush DefaultSurfaceActiveBrush =
		new(Color.Parse("#3a5f7a"));

	private static readonly ImmutableSolidColorBrush DefaultAccentPrimaryBrush =
		new(Color.Parse("#30a7ec"));
	private IBrush _groupColor = Brushes.Transparent;

	[Reactive] private bool _isHighlighted;
	[Reactive] private bool _isMidiLearnTarget;

	/// <summary>
	/// Wird beim Hinzufuegen einer Gruppe gesetzt, damit RenameEditor sofort erscheint.
	/// </summary>
	[Reactive] private bool _isNaming;

	/// <summary>
	/// MIDI assignment display text.
	/// </summary>
	[Reactive] private string _midiAssignment = string.Empty;

	[Reactive] private bool _hasMidi;
	[Reactive] private bool _hasVst;
	[Reactive] private bool _hasAudio;

	/// <summary>
	/// Tooltip content shown on hover.
	/// </summary>
	[Reactive] private string _tooltipText = string.Empty;

	private IEnumerable<Guid> _fixtures = Array.Empty<Guid>();
	public IEnumerable<Guid> Fixtures
	{
		get => _fixtures;
		set => this.RaiseAndSetIfChanged(ref _fixtures, value);
	}
	private bool _isSelected;
	public bool IsSelected
	{
		get => _isSelected;
		private set
		{
			this.RaiseAndSetIfChanged(ref _isSelected, value);
			// IsSelected feeds the three selection brushes, so they are re-raised here;
			// RaiseAndSetIfChanged alone would notify only IsSelected.
			this.RaisePropertyChanged(nameof(SelectionHeaderForeground));
			this.RaisePropertyChanged(nameof(SelectionHeaderBackground));
			this.RaisePropertyChanged(nameof(SelectionBorderBrush));
		}
	}

	void ISelectionDisplay.ShowSelected(bool selected)
	{
		this.IsSelected = selected;
	}

	public bool HasOscillation => false;

	public ReactiveCommand<PointerPressedEventArgs, Unit> ClickCommand { get; }
	public ReactiveCommand<PointerPressedEventArgs, Unit> DoubleClickCommand { get; }

	public event IFixturesLogicalGroupViewModel.ClickHandler? OnClick;
	public event IFixturesLogicalGroupViewModel.DoubleClickHandler? OnDoubleClick;
	public event IFixturesLogicalGroupViewModel.DeleteHandler? OnDelete;
	public event IFixturesLogicalGroupViewModel.RenameCommittedHandler? OnRenameCommitted;
	public event IFixturesLogicalGroupViewModel.NamingCancelledHandler? OnNamingCancelled;

	public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
	public ReactiveCommand<string, Unit> CommitRenameCommand { get; }
	public ReactiveCommand<Unit, Unit> CancelNamingCommand { get; }

	public IMidiEventValueToClickConverter MidiEventValueToClickConverter { get; }

	public FixturesLogicalGroupViewModel()
	{
		_ralbenorAvaloniaFabric = AvaloniaServiceAccessor.RalbenorAvaloniaFabric;
		MidiEventValueToClickConverter = _ralbenorAvaloniaFabric.CreateMidiEventValueToClickConverter();

		// Apply MIDI timing settings
		IAppSettings settings = AvaloniaServiceAccessor.AppSettings;
		MidiEventValueToClickConverter.DoubleClickTime =
			TimeSpan.FromMilliseconds(settings.MidiDoubleClickTimeMs);
		MidiEventValueToClickConverter.ClickAndHoldTime =
			TimeSpan.FromMilliseconds(settings.MidiClickAndHoldTimeMs);

		ClickCommand = ReactiveCommand.Create<PointerPressedEventArgs>(_ => RaiseOnClickEvent());

		DoubleClickCommand = ReactiveCommand.Create<PointerPressedEventArgs>(_ => RaiseOnDoubleClickEvent());

		DeleteCommand = ReactiveCommand.Create(() => OnDelete?.Invoke(this));

		CommitRenameCommand = ReactiveCommand.Create<string>(newName =>
		{
			var trimmed = newName?.Trim() ?? string.Empty;
			// Blank names and names equal to the current one raise no event, but naming mode still
			// ends.
			if (trimmed.Length > 0 && trimmed != Name)
				OnRenameCommitted?.Invoke(Id, trimmed);
			IsNaming = false;
		});

		CancelNamingCommand = ReactiveCommand.Create(() =>
		{
			// The event fires only while naming is active, so repeated cancels notify listeners at
			// most once.
			if (!IsNaming) return;
			OnNamingCancelled?.Invoke(this);
			IsNaming = false;
		});

		// The MIDI display is keyed by Id, so it is refreshed whenever Id changes, including when
		// SetMemento or the record constructor assigns it.
		this.WhenAnyValue(x => x.Id)
			.Subscribe(_ => RefreshMidiAssignmentFromConfigStore())
			.DisposeWith(_disposables);

		// React to automation mapping changes from ShowState
		if (_ralbenorAvaloniaFabric.ConfigurationStore is { } configStore)
		{
			configStore.StateChanged
				.Select(state => state.ShowAutomations)
				.DistinctUntilChanged(ReferenceEqualityComparer.Instance)
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe(_ => RefreshMidiAssignmentFromConfigStore())
				.DisposeWith(_disposables);
		}

		MidiEventValueToClickConverter.SingleClick += (_, _) => RaiseOnClickEvent();
		// Click-and-hold from the controller is handled as a single click.
		MidiEventValueToClickConverter.ClickAndHold += (_, _) => RaiseOnClickEvent();
		MidiEventValueToClickConverter.DoubleClick += (_, _) => RaiseOnDoubleClickEvent();

		this.WhenAnyValue(x => x.IsMidiLearnTarget)
			.Subscribe(isTarget =>
			{
				// Only a change to true starts a learn; clearing the flag does not cancel a learn
				// already begun.
				if (isTarget)
					RegisterAsMidiLearnTarget();
			})
			.DisposeWith(_disposables);

		if (_ralbenorAvaloniaFabric.MidiLearnService is { } midiLearnSvc)
		{
			midiLearnSvc.MidiMappingCaptured
				.Subscribe(_ =>
				{
					RefreshMidiAssignmentFromConfigStore();
					// Any captured mapping clears the learn flag and refreshes, whichever target
					// it was captured for.
					IsMidiLearnTarget = false;
				})
				.DisposeWith(_disposables);
		}
	}

	public FixturesLogicalGroupViewModel(string name) : this()
	{
		Name = name;
	}

	public FixturesLogicalGroupViewModel(string name, IEnumerable<Guid> fixtures) : this(name)
	{
		Fixtures = fixtures;
	}

	/// <summary>
	/// Restoring from a state ignores its IsSelected value; selection comes only through
	/// ISelectionDisplay.
	/// </summary>
	public FixturesLogicalGroupViewModel(FixturesLogicalGroupState state) : this()
	{
		SetMemento(state);
	}

	public FixturesLogicalGroupViewModel(FixtureGroupRecord record) : this()
	{
		Id = record.Id;
		Name = record.Name;
		Fixtures = record.FixtureIds;
		SetGroupColorFromString(record.GroupColor);
		// Id was set above, which already triggered a refresh; this call repeats it after Id,
		// name, fixtures and colour are all in place.
		RefreshMidiAssignmentFromConfigStore();
	}

	private void RaiseOnClickEvent()
	{
		OnClick?.Invoke(this);
	}

	private void RaiseOnDoubleClickEvent()
	{
		OnDoubleClick?.Invoke(this);
	}

	public IBrush GroupColor
	{
		get => _groupColor;
		set
		{
			// Ensure the brush is thread-safe before assigning
			this.RaiseAndSetIfChanged(ref _groupColor, ToThreadSafeBrush(value));
			// Notify all derived properties that depend on GroupColor
			this.RaisePropertyChanged(nameof(HeaderBackground));
			this.RaisePropertyChanged(nameof(BorderBrush));
			this.RaisePropertyChanged(nameof(BodyBackground));
			// Selection brushes fall back to HeaderBackground and BorderBrush, so they change with
			// the group colour even while the selection does not.
			this.RaisePropertyChanged(nameof(SelectionHeaderBackground));
			this.RaisePropertyChanged(nameof(SelectionBorderBrush));
		}
	}

	/// <summary>
	/// Converts a brush to a thread-safe immutable brush.
	/// ISolidColorBrush is not thread-safe and cannot be used in multi-threaded rendering.
	/// </summary>
	private static IBrush ToThreadSafeBrush(IBrush? brush)
	{
		if (brush == null)
			return Brushes.Transparent;

		// ImmutableSolidColorBrush is already thread-safe
		if (brush is IImmutableSolidColorBrush)
			return brush;

		// Convert mutable ISolidColorBrush to immutable version
		if (brush is ISolidColorBrush solidBrush)
			return new ImmutableSolidColorBrush(solidBrush);

		// For other brush types, return as-is (gradients, etc. are generally immutable)
		return brush;
	}

	public IBrush HeaderBackground =>
		!IsTransparentBrush(GroupColor) ? GroupColor : GetThemeBrush("Surface.Light.Brush", DefaultHeaderBrush);

	/// <summary>
	/// Retrieves a themed brush from application resources.
	/// If not on the UI thread or resource not found, returns the provided fallback.
	/// </summary>
	private static IBrush GetThemeBrush(string resourceKey, IBrush fallback)
	{
		// Off the UI thread the theme is never read and the fixed fallback is returned, so a
		// getter called from a background thread can yield a colour that differs from the theme.
		if (!Dispatcher.UIThread.CheckAccess())
			return fallback;

		if (Application.Current is { } app)
		{
			var variant = app.ActualThemeVariant;
			// The lookup uses the current theme variant, so the same key can give different
			// brushes in light and dark themes.
			if (app.TryFindResource(resourceKey, variant, out var resource) &&
				resource is IBrush brush)
			{
				return ToThreadSafeBrush(brush);
			}
		}

		return fallback;
	}

	public IBrush BorderBrush => HeaderBackground;

	public IBrush BodyBackground
	{
		get
		{
			// Transparent if no group color
			if (IsTransparentBrush(GroupColor))
				return Brushes.Transparent;

			// Darker version of group color for body
			return GroupColor switch
			{
				ISolidColorBrush solidBrush =>
					new ImmutableSolidColorBrush(CreateDarkerColor(solidBrush.Color)),
				_ => Brushes.Transparent
			};
		}
	}

	/// <summary>
	/// Checks if a brush is considered transparent.
	/// Handles both Brushes.Transparent singleton and brushes with transparent color.
	/// </summary>
	private static bool IsTransparentBrush(IBrush? brush)
	{
		// Check brush type and inspect actual color
		// Covers both Brushes.Transparent singleton AND Color.FromArgb(0,...)
		return brush switch
		{
			var _ when brush == Brushes.Transparent => true,  // Handles Brushes.Transparent singleton
			ISolidColorBrush solidBrush =>
				solidBrush.Color.A == 0 || solidBrush.Color == Colors.Transparent,  // Color with alpha=0 or named "Transparent"
			_ => false
		};
	}

	public IBrush SelectionHeaderForeground =>
		IsSelected
			? GetThemeBrush("Accent.Light.Brush", DefaultAccentLightBrush)
			: GetThemeBrush("Text.Primary.Brush", DefaultTextPrimaryBrush);

	public IBrush SelectionHeaderBackground =>
		IsSelected && IsTransparentBrush(GroupColor)
			? GetThemeBrush("Surface.Active.Brush", DefaultSurfaceActiveBrush)
			: HeaderBackground;

	public IBrush SelectionBorderBrush =>
		IsSelected
			? GetThemeBrush("Accent.Primary.Brush", DefaultAccentPrimaryBrush)
			: BorderBrush;

	/// <summary>
	/// Creates a darker version of a color.
	/// </summary>
	private static Color CreateDarkerColor(Color baseColor, float darkness = 0.8f)
	{
		// Each channel is scaled by 1 - darkness and truncated; with the default 0.8, a channel of
		// 200 becomes (byte)(200 * 0.2) = 40, and 255 becomes 51. Alpha is dropped, so the body
		// colour is always opaque.
		var r = (byte)(baseColor.R * (1 - darkness));
		var g = (byte)(baseColor.G * (1 - darkness));
		var b = (byte)(baseColor.B * (1 - darkness));
		return Color.FromRgb(r, g, b);
	}

	public Guid LearnTargetId => Id;

	private void RegisterAsMidiLearnTarget()
	{
		if (_ralbenorAvaloniaFabric.MidiLearnService is not { } svc)
			return;

		var target = new LearnTarget(
			LearnTargetId, Name, "Groups",
			AutomationScope.Show, AutomatableKind.Group);

		svc.BeginLearn([target]);
	}

	private void RefreshMidiAssignmentFromConfigStore()
	{
		if (_ralbenorAvaloniaFabric.ConfigurationStore is not { } configStore)
			return;

		// Only mappings that target this group's Id with the FixtureGroup kind count; one group
		// can show MIDI, VST and audio indicators at once.
		var groupMappings = configStore.Current.ShowAutomations
			.Where(m => m.TargetId == LearnTargetId && m.TargetKind == AutomatableKind.Group)
			.ToList();

		HasMidi   = groupMappings.Any(m => m.SourceType == AutomationSourceType.Midi);
		HasVst    = groupMappings.Any(m => m.SourceType == AutomationSourceType.Vst);
		HasAudio  = groupMappings.Any(m => m.SourceType == AutomationSourceType.Audio);

		// Only the first MIDI mapping is shown when several exist.
		var midiMapping = groupMappings.FirstOrDefault(m => m.SourceType == AutomationSourceType.Midi);
		if (midiMapping?.Midi is { } midiData)
		{
			var info = MidiDisplayInfo.FromMapping(midiData.EventType, midiData.Channel, midiData.Id);
			MidiAssignment = info.Text;
		}
		else
		{
			MidiAssignment = string.Empty;
		}
	}

	public void SetMemento(FixturesLogicalGroupState state)
	{
		Guard.IsNotNull(state);
		// The fixture ids are copied into a new collection, so later changes to the state's
		// collection do not reach this model.
		Fixtures = [.. state.Fixtures];
		Id = state.Id;
		Name = state.Name;
		SetGroupColorFromString(state.GroupColor);
		RefreshMidiAssignmentFromConfigStore();
	}

	/// <summary>
	/// Sets the group color from a hex string (#AARRGGBB format).
	/// Empty string or invalid input both set the color to transparent.
	/// </summary>
	private void SetGroupColorFromString(string colorString)
	{
		// Empty or invalid string -> transparent (explicit, no color)
		if (!string.IsNullOrEmpty(colorString) && Color.TryParse(colorString, out var color))
		{
			// Create ImmutableSolidColorBrush from parsed color
			GroupColor = new ImmutableSolidColorBrush(color);
		}
		else
		{
			// Set to transparent using predefined singleton
			GroupColor = Brushes.Transparent;
		}
	}

	/// <summary>
	/// Round trip: a colour with alpha 0 is written as an empty string and restored as
	/// Brushes.Transparent, so transparency survives save and load.
	/// </summary>
	public FixturesLogicalGroupState CreateMemento()
	{
		// Get the color string from the brush
		var colorString = GetColorStringFromBrush();

		return new FixturesLogicalGroupState
		{
			Fixtures = Fixtures.ToImmutableList().WithValueSemantics(),
			Id = Id,
			IsSelected = IsSelected,
			Name = Name,
			GroupColor = colorString
		};
	}

	/// <summary>
	/// Converts the current GroupColor brush to a hex string (#AARRGGBB format).
	/// Returns empty string for transparent (GroupColor = null in state).
	/// </summary>
	private string GetColorStringFromBrush()
	{
		// Check if brush has a color (but not transparent)
		if (GroupColor is ISolidColorBrush solidBrush)
		{
			// If it's Brushes.Transparent or a fully transparent color, return empty (null)
			if (solidBrush.Color.A == 0 || GroupColor == Brushes.Transparent)
				return "";

			// Otherwise return the actual color string
			return solidBrush.Color.ToString();
		}

		// Default to transparent (empty string = null in state)
		return "";
	}

	public void Dispose()
	{
		// Disposing ends the Id, configuration-store, learn-flag and capture subscriptions; the
		// converter click handlers are left attached.
		_disposables.Dispose();
	}
}
