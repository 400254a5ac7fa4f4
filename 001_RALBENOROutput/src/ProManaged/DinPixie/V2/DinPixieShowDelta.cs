/*
 * Builds the page mask that the write cursor follows, with one bit per 256-byte page. The bit is
 * set for every page of a sector in which any image page CRC differs from the device's. Whole
 * sectors are marked, so a single changed page resends its entire sector.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public static class DinPixieShowDelta {
    public static byte[] PageMask(DinPixieShowImage image, IReadOnlyList<uint> devicePageCrcs, IReadOnlyList<(uint Offset, uint Length)> sectors) {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(devicePageCrcs);
        ArgumentNullException.ThrowIfNull(sectors);

        var pageCrcs = image.PageCrcs;
        var pages = pageCrcs.Count;
        var mask = new byte[512];
        var nextOffset = 0u;
        // Sectors must tile the image from offset 0 in whole pages. The loop stops once they cover
        // every page, so later sectors are ignored.
        for (var i = 0; i < sectors.Count && nextOffset / 256u < pages; i++) {
            var (offset, length) = sectors[i];
            if (offset != nextOffset || length == 0u || length % 256u != 0u) {
                throw new ArgumentException($"Sector {i} at {offset}+{length} bytes must start at {nextOffset} and contain full 256-byte pages.", nameof(sectors));
            }

            nextOffset = offset + length;
            var from = (int)(offset / 256u);
            var to = (int)Math.Min(nextOffset / 256u, (uint)pages);
            // A page the device reported no CRC for counts as differing. With 4096-byte sectors
            // and a 20-page image, a change on page 18 marks pages 16 to 19.
            if (!AnyPageDiffers(pageCrcs, devicePageCrcs, from, to)) {
                continue;
            }
            for (var page = from; page < to; page++) {
                mask[page >> 3] |= (byte)(1 << (page & 7));
            }
        }
        // Sectors that stop short of the last image page are rejected.
        if (nextOffset / 256u < pages) {
            throw new ArgumentException($"Sector array ends at {nextOffset} bytes but the image is {image.Length} bytes.", nameof(sectors));
        }
        return mask;
    }

    private static bool AnyPageDiffers(IReadOnlyList<uint> imagePageCrcs, IReadOnlyList<uint> devicePageCrcs, int from, int to) {
        for (var pageIndex = from; pageIndex < to; pageIndex++) {
            if (pageIndex >= devicePageCrcs.Count || devicePageCrcs[pageIndex] != imagePageCrcs[pageIndex]) {
                return true;
            }
        }
        return false;
    }
}
