using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using RALBENOR.Avalonia.Assets.Icons;
using RALBENOR.Data.Models;
using RALBENOR.Rendering.Models;
using ReactiveUI;

namespace RALBENOR.ViewModels.Controls.LedMapping;
// Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
using System.Reactive.Disposables.Fluent;

/// <summary>
/// Item in the Display Picker's left list. The list shows user-configurable displays
/// (project canvases shipped to physical/virtual screens). Toggle the switch to output
/// the live preview on that monitor; per-display settings (source/target crop, rotation, HDR)
/// mirror onto <see cref="CanvasExternalOutput"/> so the compositing path can consume them.
/// </summary>
public sealed class ExternalDisplayItemViewModel : ReactiveObject, IDisposable
{
    private readonly Func<ExternalDisplayItemViewModel, Task> _activeChanged;
    private readonly CompositeDisposable _disposables = new();
    private readonly string _primaryLabel;
    private bool _isActive;
    private LedMappingPageViewModel.PreviewResolutionOption _selectedResolution;
    private Guid _selectedCanvasId;
    private NormalizedRect _sourceRect;
    private NormalizedRect _targetRect;
    private DisplayRotation _rotation;
    private bool _hdrEnabled;
    private readonly MonitorInfo _monitor;
    private bool _followActive;
    private bool _mergeAllCanvases;
    private readonly IReadOnlyList<DisplayRotation> _rotationOptions;
    private readonly ReactiveCommand<Unit, Unit> _toggleCommand;

    /// <summary>
    /// The item shows <paramref name="monitor"/>; its switch calls <paramref name="activeChanged"/>,
    /// and whether the show routes to the monitor (<paramref name="isRouted"/>) drives
    /// <see cref="IsActive"/>.
    /// </summary>
    public ExternalDisplayItemViewModel(MonitorInfo monitor, Func<ExternalDisplayItemViewModel, Task> activeChanged,
        IObservable<bool> isRouted, string primaryLabel)
    {
        _monitor = monitor;
        _activeChanged = activeChanged;
        _primaryLabel = primaryLabel;
        _selectedResolution = LedMappingPageViewModel.DefaultPreviewResolution;
        _sourceRect = NormalizedRect.Full;
        _targetRect = NormalizedRect.Full;
        _rotationOptions = Enum.GetValues<DisplayRotation>();
        _toggleCommand = ReactiveCommand.CreateFromTask(ToggleActiveAsync);
        isRouted.Subscribe(SetActive).DisposeWith(_disposables);
    }

    public MonitorInfo Monitor => _monitor;
    public string DisplayName => Monitor.Name;
    /// <summary>
    /// Primary monitors get a " · " separator plus the label, so a 1920 × 1080 primary reads "1920
    /// × 1080 · " followed by the label; other monitors show only the size.
    /// </summary>
    public string Info => $"{Monitor.Width} × {Monitor.Height}{(Monitor.IsPrimary ? " · " + _primaryLabel : "")}";
    public DisplayKind Kind => Monitor.Kind;

    public bool IsActive
    {
        get => _isActive;
        // The setter is private, so the state only changes through this class; the list reflects
        // activation and does not drive it.
        private set
        {
            this.RaiseAndSetIfChanged(ref _isActive, value);
            // Icon is computed from IsActive and has no setter of its own, so it must be raised by
            // hand or the list keeps the old icon after a toggle.
            this.RaisePropertyChanged(nameof(Icon));
        }
    }

    /// <summary>
    /// Built-in displays use the laptop icons and projectors the projector icons; every other kind
    /// falls through to the desktop monitor icons.
    /// </summary>
    public IconType Icon => (Kind, IsActive) switch
    {
        (DisplayKind.Builtin, true) => IconType.DisplayLaptopActive,
        (DisplayKind.Builtin, false) => IconType.DisplayLaptopEnabled,
        (DisplayKind.Projector, true) => IconType.DisplayProjectorActive,
        (DisplayKind.Projector, false) => IconType.DisplayProjectorEnabled,
        (_, true) => IconType.DisplayDesktopActive,
        (_, false) => IconType.DisplayDesktopEnabled,
    };

    public LedMappingPageViewModel.PreviewResolutionOption SelectedResolution
    {
        get => _selectedResolution;
        set => this.RaiseAndSetIfChanged(ref _selectedResolution, value);
    }

    public IReadOnlyList<LedMappingPageViewModel.PreviewResolutionOption> ResolutionOptions => LedMappingPageViewModel.PreviewResolutionOptions;

    public Guid SelectedCanvasId
    {
        get => _selectedCanvasId;
        set => this.RaiseAndSetIfChanged(ref _selectedCanvasId, value);
    }

    public NormalizedRect SourceRect
    {
        get => _sourceRect;
        set => this.RaiseAndSetIfChanged(ref _sourceRect, value);
    }

    public NormalizedRect TargetRect
    {
        get => _targetRect;
        set => this.RaiseAndSetIfChanged(ref _targetRect, value);
    }

    public DisplayRotation Rotation
    {
        get => _rotation;
        set => this.RaiseAndSetIfChanged(ref _rotation, value);
    }

    public bool HdrEnabled
    {
        get => _hdrEnabled;
        set => this.RaiseAndSetIfChanged(ref _hdrEnabled, value);
    }

    /// <summary>
    /// When true, this display follows the active canvas automatically instead of sticking
    /// to a single canvas the user picked in the Display Configs editor.
    /// </summary>
    public bool FollowActive
    {
        get => _followActive;
        set => this.RaiseAndSetIfChanged(ref _followActive, value);
    }

    /// <summary>
    /// When true, this display paints the composite of every open canvas (clipped to
    /// its area) instead of only its selected canvas.
    /// </summary>
    public bool MergeAllCanvases
    {
        get => _mergeAllCanvases;
        set => this.RaiseAndSetIfChanged(ref _mergeAllCanvases, value);
    }

    /// <summary>
    /// These percent views scale the normalized rect by 100 for editing, so 25 maps to 0.25f and
    /// 0.25f reads back as 25. Each setter rebuilds the struct with one component changed and
    /// raises both the rect and the percent property, so bindings on either side refresh.
    /// </summary>
    public double SourceRectX { get => _sourceRect.X * 100d; set { _sourceRect = new NormalizedRect((float)(value / 100), _sourceRect.Y, _sourceRect.Width, _sourceRect.Height); this.RaisePropertyChanged(nameof(SourceRect)); this.RaisePropertyChanged(nameof(SourceRectX)); } }
    public double SourceRectY { get => _sourceRect.Y * 100d; set { _sourceRect = new NormalizedRect(_sourceRect.X, (float)(value / 100), _sourceRect.Width, _sourceRect.Height); this.RaisePropertyChanged(nameof(SourceRect)); this.RaisePropertyChanged(nameof(SourceRectY)); } }
    public double SourceRectW { get => _sourceRect.Width * 100d; set { _sourceRect = new NormalizedRect(_sourceRect.X, _sourceRect.Y, (float)(value / 100), _sourceRect.Height); this.RaisePropertyChanged(nameof(SourceRect)); this.RaisePropertyChanged(nameof(SourceRectW)); } }
    public double SourceRectH { get => _sourceRect.Height * 100d; set { _sourceRect = new NormalizedRect(_sourceRect.X, _sourceRect.Y, _sourceRect.Width, (float)(value / 100)); this.RaisePropertyChanged(nameof(SourceRect)); this.RaisePropertyChanged(nameof(SourceRectH)); } }
    /// <summary>
    /// Same percent mapping as the source rect. No clamping is applied here, so values outside
    /// 0–100 pass straight into the rect.
    /// </summary>
    public double TargetRectX { get => _targetRect.X * 100d; set { _targetRect = new NormalizedRect((float)(value / 100), _targetRect.Y, _targetRect.Width, _targetRect.Height); this.RaisePropertyChanged(nameof(TargetRect)); this.RaisePropertyChanged(nameof(TargetRectX)); } }
    public double TargetRectY { get => _targetRect.Y * 100d; set { _targetRect = new NormalizedRect(_targetRect.X, (float)(value / 100), _targetRect.Width, _targetRect.Height); this.RaisePropertyChanged(nameof(TargetRect)); this.RaisePropertyChanged(nameof(TargetRectY)); } }
    public double TargetRectW { get => _targetRect.Width * 100d; set { _targetRect = new NormalizedRect(_targetRect.X, _targetRect.Y, (float)(value / 100), _targetRect.Height); this.RaisePropertyChanged(nameof(TargetRect)); this.RaisePropertyChanged(nameof(TargetRectW)); } }
    public double TargetRectH { get => _targetRect.Height * 100d; set { _targetRect = new NormalizedRect(_targetRect.X, _targetRect.Y, _targetRect.Width, (float)(value / 100)); this.RaisePropertyChanged(nameof(TargetRect)); this.RaisePropertyChanged(nameof(TargetRectH)); } }

    public IReadOnlyList<DisplayRotation> RotationOptions => _rotationOptions;

    public ReactiveCommand<Unit, Unit> ToggleCommand => _toggleCommand;

    /// <summary>
    /// Disposing only releases the subscriptions this item registered in its own bag.
    /// </summary>
    public void Dispose() => _disposables.Dispose();

    /// <summary>
    /// The callback receives this item, which lets one shared handler tell which display was
    /// toggled.
    /// </summary>
    private Task ToggleActiveAsync() => _activeChanged(this);

    private void SetActive(bool active) => IsActive = active;
}
