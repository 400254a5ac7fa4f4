/*
 * Encodes a tightly packed 8-bit RGBA pixel buffer into a complete PNG file held in a byte array.
 * Encode checks the buffer size and writes the signature. It then writes an IHDR chunk, one IDAT
 * chunk of zlib-compressed scanlines and an empty IEND chunk, each through WriteChunk. The nested
 * Crc32 computes a running checksum over a chunk's type bytes followed by its data bytes.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Minimal RGBA PNG encoder built on BCL only. Compression level
/// <see cref="CompressionLevel.Fastest"/> keeps encoding cheap.
/// </summary>
internal static partial class PngEncoder
{
    private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    private static class Crc32
    {
        private static readonly uint[] Table = Build();

        /// <summary>
        /// Fills one entry per byte value by shifting that value right eight times and XORing in
        /// the polynomial constant whenever the bit shifted out is set.
        /// </summary>
        private static uint[] Build()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1u) != 0u ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        /// <summary>
        /// Type and data are passed separately so both feed one running checksum without being
        /// concatenated. The register starts at all ones and is inverted at the end.
        /// </summary>
        public static uint Compute(ReadOnlySpan<byte> chunkType, ReadOnlySpan<byte> data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in chunkType) c = Table[(int)((c ^ b) & 0xFF)] ^ (c >> 8);
            foreach (var b in data) c = Table[(int)((c ^ b) & 0xFF)] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
    }

    public static byte[] Encode(ReadOnlySpan<byte> rgba, int width, int height)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentException("Width and height must be positive.");
        int expected = width * height * 4;
        if (rgba.Length != expected)
            throw new ArgumentException($"rgba length {rgba.Length} does not match width*height*4 = {expected}.");

        using var ms = new MemoryStream();
        ms.Write(Signature, 0, Signature.Length);

        // IHDR — bit depth 8, colour type 6 (RGBA)
        Span<byte> ihdr = stackalloc byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.Slice(0, 4), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.Slice(4, 4), (uint)height);
        ihdr[8] = 8;  // bit depth
        ihdr[9] = 6;  // colour type
        ihdr[10] = 0; // compression
        ihdr[11] = 0; // filter
        ihdr[12] = 0; // interlace
        WriteChunk(ms, "IHDR", ihdr);

        // IDAT — zlib-compressed scanlines, each prefixed with a 0x00 filter byte.
        using (var compressedStream = new MemoryStream())
        {
            // leaveOpen keeps compressedStream usable after this block disposes the zlib stream.
            // That disposal must happen before ToArray below, so the final compressed data and
            // checksum are flushed into it.
            using (var zlib = new ZLibStream(compressedStream, CompressionLevel.Fastest, leaveOpen: true))
            {
                // Write one scanline at a time to avoid an extra buffer.
                byte[] filter = new byte[] { 0 };
                int stride = width * 4;
                // Each row is one 0 filter byte followed by stride raw bytes. For example, a 2x3
                // image needs exactly 24 input bytes and feeds 3 × 9 = 27 bytes to the compressor.
                for (int y = 0; y < height; y++)
                {
                    zlib.Write(filter, 0, 1);
                    zlib.Write(rgba.Slice(y * stride, stride));
                }
            }
            WriteChunk(ms, "IDAT", compressedStream.ToArray());
        }

        // IEND
        WriteChunk(ms, "IEND", ReadOnlySpan<byte>.Empty);

        return ms.ToArray();
    }
}
