/*
 * Presents one fixture as a card on the LED map, pairing its presenter with the shared pixel
 * store. Its pixel indices come from a lookup delegate keyed by the fixture ID and evaluated on
 * every read, and visibility is computed by checking those indices against the store. Owners call
 * NotifyPixelsChanged or NotifySelectionChanged to re-raise the derived properties, since none of
 * them is stored.
 */
using Avalonia;
using Avalonia.Media;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using System;
using System.Collections.Generic;

namespace RALBENOR.Models.LedMapping
{
    /// <summary>
    /// Observable model for a single fixture card in the LED Spatial Map panel.
    /// Exposes fixture presenter, pixel indices, and visible-pixel computed properties.
    /// </summary>
    public sealed class LedFixtureCard : ReactiveObject
    {
        private readonly LedPixelStore _pixelStore;
        private readonly Func<Guid, IReadOnlyList<int>> _pixelIndicesOf;
        private bool _isPositionedInRig;

        public LedFixtureCard(
            FixturePresenter presenter,
            Func<Guid, IReadOnlyList<int>> pixelIndicesOf,
            LedPixelStore pixelStore)
        {
            Presenter = presenter;
            _pixelIndicesOf = pixelIndicesOf;
            _pixelStore = pixelStore;
        }

        public FixturePresenter Presenter { get; }

        /// <summary>
        /// Not cached: each read calls the lookup again, so HasVisiblePixels and bindings see
        /// whatever the delegate returns at that moment.
        /// </summary>
        public IReadOnlyList<int> PixelIndices => _pixelIndicesOf(Presenter.FixtureId);

        public LedPixelStore PixelStore => _pixelStore;

        public bool IsPositionedInRig
        {
            get => _isPositionedInRig;
            set => this.RaiseAndSetIfChanged(ref _isPositionedInRig, value);
        }

        public bool HasVisiblePixels
        {
            get
            {
                var pixels = _pixelStore.Pixels;
                var count = _pixelStore.Count;
                var indices = PixelIndices;
                for (var k = 0; k < indices.Count; k++)
                {
                    var i = indices[k];
                    // Indices outside 0 to Count-1 are skipped rather than throwing, so a stale
                    // index list after the store shrinks simply reads as not visible.
                    if (i >= 0 && i < count && pixels[i].IsVisible) return true;
                }
                return false;
            }
        }

        public bool IsSelected => Presenter.IsSelected;

        /// <summary>Background brush that highlights selected fixture cards.</summary>
        public IBrush? SelectionHeaderBackground =>
            IsSelected
                ? GetResourceBrush("Surface.Active.Brush")
                : GetResourceBrush("Surface.Light.Brush");

        /// <summary>
        /// Uses the same resource keys as the header background, so header and border change
        /// together on selection.
        /// </summary>
        public IBrush? SelectionBorderBrush =>
            IsSelected
                ? GetResourceBrush("Surface.Active.Brush")
                : GetResourceBrush("Surface.Light.Brush");

        /// <summary>Notify that the pixel indices or visibility state has changed.</summary>
        public void NotifyPixelsChanged()
        {
            this.RaisePropertyChanged(nameof(PixelIndices));
            this.RaisePropertyChanged(nameof(HasVisiblePixels));
        }

        public void NotifySelectionChanged()
        {
            this.RaisePropertyChanged(nameof(IsSelected));
            this.RaisePropertyChanged(nameof(SelectionHeaderBackground));
            this.RaisePropertyChanged(nameof(SelectionBorderBrush));
        }

        private static IBrush? GetResourceBrush(string resourceKey)
        {
            // Looks the key up for the current theme variant; with no application, a missing key
            // or a resource that is not a brush, null is returned.
            if (Application.Current?.TryGetResource(
                    resourceKey,
                    Application.Current.ActualThemeVariant,
                    out var resource) == true
                && resource is IBrush brush)
            {
                return brush;
            }

            return null;
        }
    }
}
