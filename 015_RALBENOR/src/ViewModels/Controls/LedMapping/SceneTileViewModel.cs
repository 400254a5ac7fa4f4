/*
 * Backs one tile in a scene grid. It wraps a scene description, derives the tile's display text
 * and theme-aware brushes, and exposes commands. Select calls a callback, and the other commands
 * raise request events for a parent to handle. Selection and editing state come from observables
 * supplied by the caller. The tile compares each emitted scene by name and type, and each editing
 * tile by reference, to decide whether it is the selected or edited one. Constructor subscriptions
 * are collected in one CompositeDisposable, which Dispose releases.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using RALBENOR.Avalonia.Models.LedMapping;
using RALBENOR.Data.Models.LedMapping;
using ReactiveUI;
using System.Windows.Input;
using System.Reactive.Disposables;
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.Controls.LedMapping;
// Nearer than the global usings, which bring in two DisposeWith extensions (ReactiveUI's and Rx's).
using System.Reactive.Disposables.Fluent;

/// <summary>
/// ViewModel for an individual scene tile in the grid
/// </summary>
public sealed partial class SceneTileViewModel : ReactiveObject, ISceneTileViewModel
{
    /// <summary>
    /// Holds the subscriptions made in the constructor, so that disposing it detaches the tile from
    /// the caller's observables.
    /// </summary>
    private readonly CompositeDisposable _disposables = new();
    private readonly Action<ISceneTileViewModel> _onSelected;
    private readonly ObservableAsPropertyHelper<bool> _isEditingHelper;
    private Bitmap? _thumbnailBitmap;

    public SceneTileViewModel(
        ISceneDescription sceneDescription,
        Action<ISceneTileViewModel> onSelected,
        IObservable<ISceneDescription> selectedSceneObservable,
        IObservable<ISceneTileViewModel> editingTileObservable,
        Bitmap? thumbnailBitmap = null,
        bool hasCustomThumbnail = false)
    {
        SceneDescription = sceneDescription;
        _onSelected = onSelected;
        _thumbnailBitmap = thumbnailBitmap;
        _hasCustomThumbnail = hasCustomThumbnail;
        // Only a video scene whose file is flagged missing starts in the missing state. Every
        // other scene type gives false.
        _isFileMissing = sceneDescription is VideoSceneDescription { IsFileMissing: true };

        SelectCommand = ReactiveCommand.Create(() => _onSelected(this));

        // Uses reference equality, so this is true only while the latest emitted editing tile is
        // this very instance. It is false until the observable emits.
        _isEditingHelper = editingTileObservable
            .Select(editingTile => editingTile == this)
            .ToProperty(this, x => x.IsEditing, initialValue: false)
            .DisposeWith(_disposables);

        // The brushes are computed properties with no backing field, so their change notices must
        // be raised by hand whenever selection or hover flips.
        this.WhenAnyValue(x => x.IsSelected, x => x.IsHovered)
            .Subscribe(_ => {
                this.RaisePropertyChanged(nameof(BackgroundBrush));
                this.RaisePropertyChanged(nameof(BorderBrush));
            })
            .DisposeWith(_disposables);

        // Matches by Name and SceneType rather than by reference, so a different description
        // instance for the same scene still selects this tile. A null emission deselects it.
        selectedSceneObservable
            .Select(ss => ss != null && ss.Name == SceneDescription.Name && ss.SceneType == SceneDescription.SceneType)
            .Subscribe(selected => IsSelected = selected)
            .DisposeWith(_disposables);

        // Observable.Return emits once, so whether the command can execute is fixed for the tile's
        // lifetime by the scene type at construction.
        var canModifyVideoScenes = Observable.Return(SceneDescription is SceneVariation or VideoSceneDescription);
        DeleteCommand = ReactiveCommand.Create(() => OnDeleteRequested?.Invoke(this), canModifyVideoScenes);

        var isVariationObservable = Observable.Return(SceneDescription is SceneVariation);
        RenameCommand = ReactiveCommand.Create(() => OnRenameRequested?.Invoke(this), isVariationObservable);

        // Observable.Return(false) means this command can never execute.
        EditCommand = ReactiveCommand.Create(() => OnEditRequested?.Invoke(this), Observable.Return(false));

        CaptureThumbnailCommand = ReactiveCommand.Create(() => OnThumbnailCaptureRequested?.Invoke(this));

        var isDefaultObservable = Observable.Return(SceneDescription is DefaultSceneDescription);
        SaveAsVariationCommand = ReactiveCommand.Create(() => OnSaveAsVariationRequested?.Invoke(this), isDefaultObservable);

        RestoreDefaultThumbnailCommand = ReactiveCommand.Create(() => OnRestoreDefaultThumbnailRequested?.Invoke(this));

        var fileMissingObservable = this.WhenAnyValue(x => x.IsFileMissing);
        // Unlike the fixed conditions above, this follows IsFileMissing, so
        // RefreshFileMissingState can enable or disable relinking later.
        RelinkVideoCommand = ReactiveCommand.Create(() => OnRelinkVideoRequested?.Invoke(this), fileMissingObservable);
    }

    public ISceneDescription SceneDescription { get; }

    public string DisplayName => SceneDescription.Name;

    public string Description => SceneDescription switch
    {
        DefaultSceneDescription => "Built-in scene",
        VideoSceneDescription => "Video file",
        _ => "Scene"
    };

    /// <summary>
    /// Selection takes priority over hover, so a tile that is both selected and hovered gets the
    /// accent brush.
    /// </summary>
    public IBrush BackgroundBrush => IsSelected
        ? GetThemeBrush("Accent.Primary.Brush", new SolidColorBrush(Color.FromRgb(0, 120, 215)))
        : IsHovered
            ? GetThemeBrush("Surface.Hover.Brush", new SolidColorBrush(Color.FromRgb(60, 60, 65)))
            : GetThemeBrush("Surface.Primary.Brush", new SolidColorBrush(Color.FromRgb(45, 45, 48)));

    public IBrush BorderBrush => IsHovered
        ? GetThemeBrush("Control.BorderHover.Brush", new SolidColorBrush(Color.FromRgb(96, 96, 96)))
        : GetThemeBrush("Control.Border.Brush", new SolidColorBrush(Color.FromRgb(62, 62, 66)));

    /// <summary>
    /// A new ImageBrush is built on each read. UniformToFill scales the bitmap to cover the tile
    /// and crops any overflow.
    /// </summary>
    public IBrush ThumbnailBrush => _thumbnailBitmap != null
        ? new ImageBrush(_thumbnailBitmap) { Stretch = Stretch.UniformToFill }
        : GetThemeBrush("Surface.Elevated.Brush", new SolidColorBrush(Color.FromRgb(80, 80, 85)));

    /// <summary>
    /// Looks the key up under the app's current theme variant. It returns the fallback if there is
    /// no application, the key is absent, or the resource is not a brush.
    /// </summary>
    private static IBrush GetThemeBrush(string resourceKey, IBrush fallback)
    {
        var app = Application.Current;
        if (app is not null &&
            app.TryFindResource(resourceKey, app.ActualThemeVariant, out var resource) &&
            resource is IBrush brush)
        {
            return brush;
        }

        return fallback;
    }

    public bool IsEditing => _isEditingHelper.Value;

    [Reactive]
    public partial bool IsSelected { get; set; }

    [Reactive]
    public partial bool IsHovered { get; set; }

    public bool IsVariation => SceneDescription is SceneVariation;

    public bool IsVideoScene => SceneDescription is VideoSceneDescription;

    public bool IsDefaultScene => SceneDescription is DefaultSceneDescription;

    /// <summary>
    /// The ReactiveUI source generator turns this field into a HasCustomThumbnail property with a
    /// private setter that raises change notices.
    /// </summary>
    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _hasCustomThumbnail;

    [Reactive(SetModifier = AccessModifier.Private)]
    private bool _isFileMissing;

    public ICommand SelectCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand RenameCommand { get; }

    public ICommand EditCommand { get; }

    public ICommand CaptureThumbnailCommand { get; }

    public ICommand SaveAsVariationCommand { get; }

    public ICommand RestoreDefaultThumbnailCommand { get; }

    public ICommand RelinkVideoCommand { get; }

    /// <summary>
    /// ThumbnailBrush reads the field directly, so the notice has to be raised here for bound views
    /// to rebuild the brush.
    /// </summary>
    public void UpdateThumbnail(Bitmap? thumbnailBitmap)
    {
        _thumbnailBitmap = thumbnailBitmap;
        this.RaisePropertyChanged(nameof(ThumbnailBrush));
    }

    public void SetHasCustomThumbnail(bool value)
    {
        HasCustomThumbnail = value;
    }

    /// <summary>
    /// Re-reads the flag from the description, which may have changed since construction. Assigning
    /// IsFileMissing also re-evaluates whether RelinkVideoCommand can execute.
    /// </summary>
    public void RefreshFileMissingState()
    {
        IsFileMissing = SceneDescription is VideoSceneDescription { IsFileMissing: true };
    }

    /// <summary>
    /// The commands invoke these events with null-conditional calls, so executing a command with no
    /// subscriber does nothing.
    /// </summary>
    public event ISceneTileViewModel.DeleteHandler? OnDeleteRequested = null;
    public event ISceneTileViewModel.RenameRequestHandler? OnRenameRequested = null;
    public event ISceneTileViewModel.EditRequestHandler? OnEditRequested = null;
    public event ISceneTileViewModel.CaptureThumbnailHandler? OnThumbnailCaptureRequested = null;
    public event ISceneTileViewModel.SaveAsVariationHandler? OnSaveAsVariationRequested = null;
    public event ISceneTileViewModel.RestoreDefaultThumbnailHandler? OnRestoreDefaultThumbnailRequested = null;
    public event ISceneTileViewModel.RelinkVideoHandler? OnRelinkVideoRequested = null;

    /// <summary>
    /// Ends the subscriptions gathered in _disposables, including the IsEditing helper and the
    /// selection feed.
    /// </summary>
    public void Dispose() => _disposables.Dispose();
}
