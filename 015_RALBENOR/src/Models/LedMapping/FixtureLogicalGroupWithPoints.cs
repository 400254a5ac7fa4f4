/*
 * Links one fixture logical group to a shared LED pixel store and answers questions about the
 * group by scanning the store for pixels whose FixtureId is in the group. The group's fixture IDs
 * are copied into a set once, at construction, so later changes to the group's Fixtures are not
 * seen. Pixel indices are cached and refreshed only by RebuildIndices or NotifyPixelsChanged,
 * while the visibility, mapping and address-range properties rescan the store on every read.
 */
using DynamicData.Binding;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.ViewModels.Show;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;

namespace RALBENOR.Models.LedMapping
{
    public sealed class FixtureLogicalGroupWithPoints : ReactiveObject, IFixtureLogicalGroupWithPoints, IDisposable
    {
        private readonly CompositeDisposable _disposables = new();
        private readonly Action<IFixturesLogicalGroupViewModel, bool>? _setFixturesMapped;
        private readonly LedPixelStore _pixelStore;
        /// <summary>
        /// Snapshot of the group's fixture IDs; duplicates collapse and each pixel check is a
        /// single set lookup.
        /// </summary>
        private readonly HashSet<Guid> _fixtureIdSet;
        private readonly IFixturesLogicalGroupViewModel _group;
        /// <summary>
        /// Null until the constructor's RebuildIndices call; PixelIndices reads null as an empty
        /// array.
        /// </summary>
        private int[]? _cachedPixelIndices;

        public FixtureLogicalGroupWithPoints(
            IFixturesLogicalGroupViewModel logicalGroup,
            LedPixelStore pixelStore,
            Action<IFixturesLogicalGroupViewModel, bool>? setFixturesMapped = null)
        {
            _group = logicalGroup;
            _pixelStore = pixelStore;
            _setFixturesMapped = setFixturesMapped;
            _fixtureIdSet = new HashSet<Guid>(logicalGroup.Fixtures);
            RebuildIndices();
        }

        public IFixturesLogicalGroupViewModel Group => _group;

        public int[] PixelIndices => _cachedPixelIndices ?? [];

        public LedPixelStore PixelStore => _pixelStore;

        /// <summary>True if any visible pixel belongs to a fixture in this logical group.</summary>
        public bool HasVisiblePoints
        {
            get
            {
                var pixels = _pixelStore.Pixels;
                // Scans stop at the store's Count, not at the length of Pixels.
                var count = _pixelStore.Count;
                for (var i = 0; i < count; i++)
                {
                    if (_fixtureIdSet.Contains(pixels[i].FixtureId) && pixels[i].IsVisible)
                        return true;
                }
                return false;
            }
        }

        /// <summary>True if any mapped pixel belongs to a fixture in this logical group.</summary>
        public bool HasMappedPoints
        {
            get
            {
                var pixels = _pixelStore.Pixels;
                var count = _pixelStore.Count;
                for (var i = 0; i < count; i++)
                {
                    if (_fixtureIdSet.Contains(pixels[i].FixtureId) && pixels[i].IsMapped)
                        return true;
                }
                return false;
            }
        }

        public string FormattedAddressRange
        {
            get
            {
                var pixels = _pixelStore.Pixels;
                var count = _pixelStore.Count;
                ushort minOffset = ushort.MaxValue;
                ushort maxOffset = 0;
                bool found = false;

                for (var i = 0; i < count; i++)
                {
                    if (_fixtureIdSet.Contains(pixels[i].FixtureId))
                    {
                        found = true;
                        if (pixels[i].ChannelOffset < minOffset) minOffset = pixels[i].ChannelOffset;
                        if (pixels[i].ChannelOffset > maxOffset) maxOffset = pixels[i].ChannelOffset;
                    }
                }

                // A group with no matching pixel shows an empty string rather than a zero count.
                if (!found) return string.Empty;
                // The pixel figure is the span between the lowest and highest channel offset, not
                // the number of matching pixels: offsets 10 and 14 give 5 even if only two pixels
                // match. The fixture figure is the set size, which includes fixtures that have no
                // pixels.
                return $"{_fixtureIdSet.Count} fixture(s), {maxOffset - minOffset + 1} pixels";
            }
        }

        public int FixtureCount => _fixtureIdSet.Count;

        public bool ContainsFixture(Guid fixtureId) => _fixtureIdSet.Contains(fixtureId);

        public void RebuildIndices()
        {
            var pixels = _pixelStore.Pixels;
            var count = _pixelStore.Count;
            // Deduplicate by FixtureId: only one representative pixel per fixture
            var seen = new HashSet<Guid>();
            var indices = new List<int>();
            for (var i = 0; i < count; i++)
            {
                // Keeps the first index per fixture in store order, so three fixtures with four
                // pixels each yield three indices.
                if (_fixtureIdSet.Contains(pixels[i].FixtureId) && seen.Add(pixels[i].FixtureId))
                    indices.Add(i);
            }
            _cachedPixelIndices = indices.ToArray();
            this.RaisePropertyChanged(nameof(PixelIndices));
        }

        /// <summary>Notify that pixel state changed.</summary>
        public void NotifyPixelsChanged()
        {
            // Rebuilding first raises PixelIndices with the new array before the derived
            // properties are re-raised.
            RebuildIndices();
            this.RaisePropertyChanged(nameof(HasMappedPoints));
            this.RaisePropertyChanged(nameof(HasVisiblePoints));
            this.RaisePropertyChanged(nameof(FormattedAddressRange));
        }

        public void SetPointsVisible(bool isVisible)
        {
            // The change itself is left to the callback; with no callback only the notifications
            // fire and the store is untouched here.
            _setFixturesMapped?.Invoke(Group, isVisible);
            this.RaisePropertyChanged(nameof(HasMappedPoints));
            this.RaisePropertyChanged(nameof(HasVisiblePoints));
        }

        public void Dispose() => _disposables.Dispose();
    }
}
