/*
 * Yields the byte ranges of an image one 256-byte page at a time. It visits every page when the
 * mask is empty, and otherwise only pages whose mask bit is set. A 600-byte image without a mask
 * yields 0+256, 256+256 and 512+88.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

internal struct DinPixiePageCursor {
    private const uint SectorLength = 4096u;
    private const uint MaxChunkLength = 512u;
    private readonly uint length;
    private readonly ReadOnlyMemory<byte> pageMask;
    private uint position;

    public DinPixiePageCursor(uint length, ReadOnlyMemory<byte> pageMask) {
        this.length = length;
        this.pageMask = pageMask;
        position = pageMask.IsEmpty ? 0u : NextMarkedOffset(0u, length, pageMask.Span);
    }

    public bool TryNext(out uint offset, out int count) {
        if (position >= length) {
            offset = 0u;
            count = 0;
            return false;
        }

        offset = position;
        // Chunks stop at the next 256-byte boundary or at the end, so a count never exceeds 256.
        var pageEnd = Math.Min(((offset / 256u) + 1u) * 256u, length);
        count = (int)Math.Min(MaxChunkLength, pageEnd - offset);
        position = offset + (uint)count;
        if (!pageMask.IsEmpty && position == pageEnd) {
            // With mask bits 0 and 2 set, the same 600-byte image yields just 0+256 and 512+88.
            position = NextMarkedOffset((offset / 256u) + 1u, length, pageMask.Span);
        }
        return true;
    }

    private static uint NextMarkedOffset(uint firstPage, uint end, ReadOnlySpan<byte> mask) {
        for (var page = firstPage; (uint)((int)page * 256) < end && page < (uint)(mask.Length * 8); page++) {
            if ((mask[(int)(page >> 3)] & (1 << (int)(page & 7u))) != 0) {
                return page * 256u;
            }
        }
        return end;
    }
}
