/*
 * View model for one scene tile. It exposes the scene's name, a fixed description chosen by the
 * scene's type, and brushes computed from selection, hover and an optional thumbnail. Selection
 * comes in through the observable: each emitted scene sets IsSelected when it is this tile's
 * scene. Selection goes out through SelectCommand, which passes the tile to the onSelected
 * callback. The brushes are computed on every read, so changes to IsSelected, IsHovered or the
 * thumbnail raise their change notifications by hand. Dispose ends both subscriptions.
 */
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using RALBENOR.Avalonia.Models.LedMapping;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace RALBENOR.ViewModels
{
    public sealed class SceneTileViewModel : ReactiveObject, ISceneTileViewModel, IDisposable
    {
        private readonly CompositeDisposable _disposables = new CompositeDisposable();
        private readonly Action<ISceneTileViewModel> _onSelected;

        private bool _isSelected;
        private bool _isHovered;
        private Bitmap? _thumbnailBitmap;
        private readonly ISceneDescription _sceneDescription;
        private readonly System.Windows.Input.ICommand _selectCommand;

        public SceneTileViewModel(
            ISceneDescription sceneDescription,
            Action<ISceneTileViewModel> onSelected,
            IObservable<ISceneDescription> selectedSceneObservable,
            Bitmap? thumbnailBitmap = null)
        {
            _sceneDescription = sceneDescription;
            _onSelected = onSelected;
            _thumbnailBitmap = thumbnailBitmap;
            _selectCommand = ReactiveCommand.Create(Select);
            // WhenAnyValue also emits once on subscribing, so the brush notifications fire at
            // construction too.
            this.WhenAnyValue(vm => vm.IsSelected, vm => vm.IsHovered)
                .Subscribe(a => OnChange(a))
                .DisposeWith(_disposables);
            selectedSceneObservable
                .Select(a => a == SceneDescription)
                .Subscribe(a => IsSelected = a)
                .DisposeWith(_disposables);
        }

        public ISceneDescription SceneDescription => _sceneDescription;
        public string DisplayName => SceneDescription.Name;
        public string Description
        {
            get
            {
                // The text is picked by the runtime type of the scene; any other type gets the
                // default text.
                switch (SceneDescription)
                {
                    case DefaultSceneDescription _:
                        return "Standaard effectscene aangeleverd bij LED Mapping.";
                    case IsfSceneDescription _:
                        return "Eigen effectscene toegevoegd via ISF.";
                    default:
                        return "Scene-effect beschikbaar voor deze mapping.";
                }
            }
        }

        public IBrush BackgroundBrush
        {
            get
            {
                // Selection takes precedence over hover here, while BorderBrush reacts only to
                // hover.
                if (IsSelected) return new SolidColorBrush(Color.FromRgb(48, 100, 119), 0.78);
                if (IsHovered) return new SolidColorBrush(Color.FromRgb(60, 60, 120), 0.78);
                return new SolidColorBrush(Color.FromRgb(96, 96, 29), 0.72);
            }
        }

        public IBrush BorderBrush
        {
            get
            {
                if (IsHovered) return new SolidColorBrush(Color.FromRgb(121, 121, 121), 0.88);
                return new SolidColorBrush(Color.FromRgb(23, 23, 122), 0.54);
            }
        }

        public IBrush ThumbnailBrush
        {
            get
            {
                // Each read builds a new brush; with no bitmap, a solid colour stands in.
                if (_thumbnailBitmap != null)
                {
                    return new ImageBrush(_thumbnailBitmap) { Stretch = Stretch.Fill };
                }

                return new SolidColorBrush(Color.FromRgb(123, 123, 104), 0.82);
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => this.RaiseAndSetIfChanged(ref _isSelected, value);
        }

        public bool IsHovered
        {
            get => _isHovered;
            set => this.RaiseAndSetIfChanged(ref _isHovered, value);
        }

        public ICommand SelectCommand => _selectCommand;

        public void UpdateThumbnail(Bitmap? thumbnailBitmap)
        {
            _thumbnailBitmap = thumbnailBitmap;
            // ThumbnailBrush has no backing field to set, so its change must be raised explicitly.
            this.RaisePropertyChanged(nameof(ThumbnailBrush));
        }

        private void Select()
        {
            _onSelected(this);
        }

        /// <summary>
        /// The tuple's values are ignored; any change to either flag just refreshes both brushes.
        /// </summary>
        private void OnChange((bool, bool) _)
        {
            this.RaisePropertyChanged(nameof(BackgroundBrush));
            this.RaisePropertyChanged(nameof(BorderBrush));
        }

        public void Dispose()
        {
            _disposables.Dispose();
        }
    }
}
