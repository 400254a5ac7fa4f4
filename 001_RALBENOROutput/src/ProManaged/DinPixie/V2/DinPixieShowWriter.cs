/*
 * Sends an image to the device as show-write frames, two per send call. Each frame carries the
 * write id, the offset and up to 512 image bytes, and is built in one of two reused 530-byte
 * buffers. WriteAsync walks the image with a page cursor over the write's page mask and returns
 * how many frames it sent.
 */
using System.Buffers.Binary;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

internal sealed class DinPixieShowWriter {
    private readonly byte[] firstFrame = new byte[530];
    private readonly byte[] secondFrame = new byte[530];

    public ReadOnlyMemory<byte> BuildFrame(int slot, ushort writeId, uint offset, ReadOnlySpan<byte> chunk) {
        if (chunk.Length > 512) {
            throw new ArgumentOutOfRangeException(nameof(chunk), $"Chunk must be <= {512} bytes.");
        }

        // The returned memory aliases this buffer, so a frame must be sent before its slot is
        // built again; alternating slots lets a pair coexist.
        var buffer = slot == 0 ? firstFrame : secondFrame;
        var payloadLength = 6 + chunk.Length;
        // The payload starts at byte 8 and the frame is 12 bytes longer than it, so 6 bytes of id
        // and offset plus 512 data bytes fill 530 exactly.
        var frame = buffer.AsSpan(0, 12 + payloadLength);
        DinPixieFrameCodec.b(frame, DinPixieCommandKind.ShowScreen, 0, payloadLength);
        var payload = frame.Slice(8, payloadLength);
        BinaryPrimitives.WriteUInt16LittleEndian(payload, writeId);
        BinaryPrimitives.WriteUInt32LittleEndian(payload[2..], offset);
        chunk.CopyTo(payload[6..]);

        DinPixieFrameCodec.e(frame);
        return buffer.AsMemory(0, frame.Length);
    }

    public async Task<int> WriteAsync(DinPixieShowImage image, DinPixieShowWrite write, ushort writeId, m send, Func<bool> keepWriting, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(send);
        ArgumentNullException.ThrowIfNull(keepWriting);
        if (write.TotalLength != image.Length) {
            throw new ArgumentException("Device show write length must match the image length.", nameof(write));
        }

        var cursor = new DinPixiePageCursor(write.TotalLength, write.PageMask);
        var bytes = image.Bytes;
        var frames = 0;
        // keepWriting is checked only before each pair, so a pair that is already built is still
        // sent.
        while (keepWriting() && cursor.TryNext(out var offset, out var count)) {
            cancellationToken.ThrowIfCancellationRequested();
            var first = BuildFrame(0, writeId, offset, bytes.Span.Slice((int)offset, count));
            ReadOnlyMemory<byte>? second = null;
            // When the cursor runs out, the second frame stays null. A 600-byte image without a
            // mask sends one pair and then 512+88 alone, returning 3.
            if (cursor.TryNext(out offset, out count)) {
                second = BuildFrame(1, writeId, offset, bytes.Span.Slice((int)offset, count));
            }

            await send(first, second, cancellationToken).ConfigureAwait(false);
            frames += second.HasValue ? 2 : 1;
        }

        return frames;
    }
}
