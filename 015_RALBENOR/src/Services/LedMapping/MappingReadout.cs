using System;
using System.Linq;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Services.LedMapping;

/// <summary>
/// The selection-driven label values of the canvas panel: the selected-pixel count, the
/// first/last address range across the selected pixels' fixtures, the position readout (the
/// center of the bounding box of the selected mapped and visible pixels), whether the first
/// selected fixture is mapped, and whether all selected pixels are locked.
/// </summary>
public sealed record MappingReadout(
    int SelectedCount,
    int? FirstAddress,
    int? LastAddress,
    (float XRelativeCenter, float YRelativeCenter)? Position,
    bool FirstSelectedIsMapped,
    bool AllSelectedLocked)
{
    /// <summary>
    /// The no-selection reading: zero count, absent range and position, both flags
    /// <see langword="false"/>.
    /// </summary>
    public static readonly MappingReadout Empty = new(0, null, null, null,
        FirstSelectedIsMapped: false, AllSelectedLocked: false);

    /// <summary>
    /// Computes the readout in one pass over the editor pixels; <paramref name="indexOf"/>
    /// is used only to find the first selected fixture's lowest selected pixel.
    /// </summary>
    /// <param name="indexOf">
    /// Fixture + channel offset to the current dense index, or <see langword="null"/>.
    /// </param>
    /// <param name="addressesOf">
    /// Fixture id to its (<c>firstDmx</c>, <c>lastDmx</c>) range inside the
    /// current show, or <see langword="null"/>.
    /// </param>
    public static MappingReadout Compute(LedPixelStore editor, ISelectionView selection,
        Func<PixelRef, int?> indexOf, Func<Guid, (int firstDmx, int lastDmx)?> addressesOf)
    {
        var selectedCount = 0;
        var lockedCount = 0;
        // Bounding box accumulated inline over mapped-visible selected pixels.
        var mappedVisibleSelectedCount = 0;
        // Min starts at MaxValue and max at MinValue so the first contributing pixel replaces
        // both.
        float minX = float.MaxValue;
        float minY = float.MaxValue;
        float maxX = float.MinValue;
        float maxY = float.MinValue;
        // With no fixture address found, firstDmx stays above lastDmx, which marks the range as
        // absent below.
        var firstDmx = int.MaxValue;
        var lastDmx = int.MinValue;

        for (var index = 0; index < editor.Count; index++)
        {
            ref var pixel = ref editor.Pixels[index];
            if (!pixel.IsSelected) continue;

            selectedCount++;
            lockedCount += Convert.ToInt32(pixel.IsLocked);

            if (addressesOf(pixel.FixtureId) is { } range)
            {
                firstDmx = Math.Min(firstDmx, range.firstDmx);
                lastDmx = Math.Max(lastDmx, range.lastDmx);
            }

            // Unmapped or hidden pixels still count toward count, lock state and address range,
            // only not the position.
            if (!pixel.IsMapped || !pixel.IsVisible) continue;
            mappedVisibleSelectedCount++;
            minX = Math.Min(minX, pixel.X);
            minY = Math.Min(minY, pixel.Y);
            maxX = Math.Max(maxX, pixel.X);
            maxY = Math.Max(maxY, pixel.Y);
        }

        // Checked after the loop so an empty selection returns Empty, whose AllSelectedLocked is
        // false rather than the true that 0 == 0 would give.
        if (selectedCount == 0)
        {
            return Empty;
        }

        int? firstAddress = firstDmx > lastDmx ? null : firstDmx;
        int? lastAddress = firstDmx > lastDmx ? null : lastDmx;

        (float, float)? position = mappedVisibleSelectedCount > 0
            ? ((minX + maxX) / 2f, (minY + maxY) / 2f)
            : null;

        var firstSelectedIsMapped = IsFirstSelectedMapped(editor, selection, indexOf);

        return new MappingReadout(
            selectedCount,
            firstAddress,
            lastAddress,
            position,
            firstSelectedIsMapped,
            AllSelectedLocked: lockedCount == selectedCount);
    }

    private static bool IsFirstSelectedMapped(LedPixelStore editor, ISelectionView selection,
        Func<PixelRef, int?> indexOf)
    {
        // Fixtures are taken in the selection's order; one without any indexable selected pixel is
        // skipped and the next is tried.
        foreach (var fixtureId in selection.SelectedFixtureIds)
        {
            var subset = selection.SelectedPixelSubset(fixtureId);
            int? lowest = null;
            if (subset is null)
            {
                // A whole-fixture selection uses offset 0 as its lowest pixel; if offset 0 has no
                // index the fixture is skipped.
                lowest = indexOf(new PixelRef(fixtureId, 0));
            }
            else
            {
                foreach (var offset in subset)
                {
                    if (indexOf(new PixelRef(fixtureId, offset)) is not { } index) continue;
                    // Compares channel offsets rather than dense indices, reading the current
                    // lowest's offset back from the editor array.
                    if (lowest is null || offset < editor.Pixels[lowest.Value].ChannelOffset)
                    {
                        lowest = index;
                    }
                }
            }

            if (lowest is not { } first) continue;
            return editor.Pixels[first].IsMapped;
        }

        // False when no selected fixture resolves to a pixel in the editor array.
        return false;
    }
}
