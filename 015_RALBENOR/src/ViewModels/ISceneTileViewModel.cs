/*
 * Describes one scene tile for a selection palette: it wraps a scene description and exposes
 * display text, brushes and state flags for binding, plus commands that act on the tile. Seven
 * delegate types each take the tile itself, and seven nullable events of those types pair with
 * every command except SelectCommand. The tile also raises property change notifications and is
 * disposable.
 */
namespace RALBENOR.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Windows.Input;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Imaging;
    using RALBENOR.Data.Models.LedMapping;

    public interface ISceneTileViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Each handler receives the tile that raised it, so one subscriber can serve many tiles
        /// and still tell them apart.
        /// </summary>
        delegate void CaptureThumbnailHandler(ISceneTileViewModel tile);

        delegate void DeleteHandler(ISceneTileViewModel tile);

        delegate void EditRequestHandler(ISceneTileViewModel tile);

        delegate void RelinkVideoHandler(ISceneTileViewModel tile);

        delegate void RenameRequestHandler(ISceneTileViewModel tile);

        delegate void RestoreDefaultThumbnailHandler(ISceneTileViewModel tile);

        delegate void SaveAsVariationHandler(ISceneTileViewModel tile);

        ISceneDescription SceneDescription { get; }

        string DisplayName { get; }

        string Description { get; }

        IBrush BackgroundBrush { get; }

        IBrush BorderBrush { get; }

        IBrush ThumbnailBrush { get; }

        bool IsSelected { get; set; }

        bool IsHovered { get; set; }

        bool IsEditing { get; }

        bool IsVariation { get; }

        bool IsVideoScene { get; }

        bool IsDefaultScene { get; }

        bool HasCustomThumbnail { get; }

        bool IsFileMissing { get; }

        void UpdateThumbnail(Bitmap thumbnailBitmap);

        /// <summary>
        /// Sets the custom-thumbnail flag on its own, since UpdateThumbnail takes only the bitmap
        /// and HasCustomThumbnail has no setter.
        /// </summary>
        void SetHasCustomThumbnail(bool value);

        void RefreshFileMissingState();

        // Commands
        ICommand SelectCommand { get; }

        ICommand DeleteCommand { get; }

        ICommand RenameCommand { get; }

        ICommand EditCommand { get; }

        ICommand CaptureThumbnailCommand { get; }

        ICommand SaveAsVariationCommand { get; }

        ICommand RestoreDefaultThumbnailCommand { get; }

        ICommand RelinkVideoCommand { get; }

        /// <summary>
        /// The events are nullable, so a tile may have no subscriber at all; SelectCommand has no
        /// matching event here.
        /// </summary>
        event DeleteHandler? OnDeleteRequested;

        event RenameRequestHandler? OnRenameRequested;

        event EditRequestHandler? OnEditRequested;

        event CaptureThumbnailHandler? OnThumbnailCaptureRequested;

        event SaveAsVariationHandler? OnSaveAsVariationRequested;

        event RestoreDefaultThumbnailHandler? OnRestoreDefaultThumbnailRequested;

        event RelinkVideoHandler? OnRelinkVideoRequested;
    }
}
