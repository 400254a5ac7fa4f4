using System;
using System.Collections.Generic;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.LedMapping;
using RALBENOR.Data.Models.State;
using RALBENOR.Data.Utils.LedMapping;

namespace RALBENOR.Services.LedMapping;

/// <summary>
/// Builds a show's dense mapping array, pixel order = the ordered firing addresses
/// (channel-offset order) paired with the matching resolved mapping state.
/// </summary>
public static class LedPixelArrayBuilder
{
    /// <summary>
    /// Builds onto <paramref name="target"/>: one <see cref="LedPixelData"/> per pixel across
    /// all <paramref name="colorFixturesByAddress"/> in channel-offset order.
    /// Position, Mapped, Visible and Locked come from <paramref name="resolved"/>; a
    /// <c>0</c> center is normalized to 0.5; pixel offsets without a mapping state compose
    /// as unmapped at 0.5. <see cref="LedPixelData.Selected"/> stays 0 — the caller
    /// composes selection over the indices it addressed.
    /// </summary>
    public static void Build(LedPixelStore target,
        IReadOnlyList<FixtureRecord> colorFixturesByAddress,
        IReadOnlyList<FixtureLedMappingState> resolved)
    {
        var total = 0;
        foreach (var fixture in colorFixturesByAddress)
        {
            total += FixturePixels.Count(fixture);
        }

        // The array only grows; a shorter build leaves stale entries past Count, so readers must
        // stop at Count.
        if (target.Pixels.Length < total)
        {
            target.Pixels = new LedPixelData[total];
        }

        var index = FixtureMappingIndex.Build(resolved);
        var position = 0;
        foreach (var fixture in colorFixturesByAddress)
        {
            var count = FixturePixels.Count(fixture);
            for (ushort offset = 0; offset < count; offset++)
            {
                // Pixels are laid out fixture by fixture, so a fixture with 3 pixels after one
                // with 2 occupies indices 2 to 4.
                ref var pixel = ref target.Pixels[position++];
                pixel.FixtureId = fixture.Id;
                pixel.ChannelOffset = offset;
                // Colour is reset because the array is reused across builds.
                pixel.R = pixel.G = pixel.B = 0;

                if (index.GetPointState(fixture.Id, offset) is { } point)
                {
                    // A stored center of exactly 0 is read as unset and becomes 0.5, so a pixel
                    // cannot be placed on the left or top edge.
                    pixel.X = point.HorizontalRelativeCenter == 0 ? 0.5f : (float)point.HorizontalRelativeCenter;
                    pixel.Y = point.VerticalRelativeCenter == 0 ? 0.5f : (float)point.VerticalRelativeCenter;
                    var flags = LedPixelFlags.None;
                    if (point.IsMapped) flags |= LedPixelFlags.Mapped;
                    if (point.IsVisible) flags |= LedPixelFlags.Visible;
                    if (point.IsLocked) flags |= LedPixelFlags.Locked;
                    // Flags are assigned, not combined, so Selected is cleared here and must be
                    // reapplied with ApplySelection.
                    pixel.Flags = flags;
                }
                else
                {
                    // No mapping state for this offset.
                    pixel.X = 0.5f;
                    pixel.Y = 0.5f;
                    pixel.Flags = LedPixelFlags.None;
                }
            }
        }

        target.Count = position;
    }

    /// <summary>
    /// Sets <see cref="LedPixelData.Selected"/> on the target pixels the selection names:
    /// a selected fixture's <see cref="ISelectionView.SelectedPixelSubset"/> names its
    /// channel offsets (null = the whole fixture).
    /// Only the bit is touched.
    /// </summary>
    public static void ApplySelection(LedPixelStore target, ISelectionView selection)
    {
        // Looked up once per fixture so the pixel loop does one dictionary lookup per pixel
        // instead of querying the selection.
        var selectedOffsets = new Dictionary<Guid, IReadOnlySet<ushort>?>();
        foreach (var id in selection.SelectedFixtureIds)
        {
            selectedOffsets[id] = selection.SelectedPixelSubset(id);
        }

        for (var i = 0; i < target.Count; i++)
        {
            ref var pixel = ref target.Pixels[i];
            var selected = selectedOffsets.TryGetValue(pixel.FixtureId, out var subset)
                           && (subset == null || subset.Contains(pixel.ChannelOffset));
            // Clears as well as sets, so a pixel deselected since the last call loses the bit; the
            // other flags stay.
            pixel.Flags = selected ? pixel.Flags | LedPixelFlags.Selected : pixel.Flags & ~LedPixelFlags.Selected;
        }
    }
}
