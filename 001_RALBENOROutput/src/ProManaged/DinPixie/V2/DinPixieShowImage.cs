/*
 * Wraps an encoded show whose length is a multiple of 4 within fixed limits. It precomputes a
 * CRC-32/MPEG-2 for the whole image and one for each 256-byte page, and the page CRCs are compared
 * with the device's when building a page mask. The whole-image CRC is built by combining page CRCs
 * rather than by scanning the bytes again.
 */
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public sealed class DinPixieShowImage {
    public const int MinimumLength = 256;
    private readonly uint[] pageCrcs;
    private readonly ReadOnlyMemory<byte> bytes;
    private readonly uint crc32;

    private DinPixieShowImage(byte[] bytes, uint crc32, uint[] pageCrcs) {
        this.bytes = bytes;
        this.crc32 = crc32;
        this.pageCrcs = pageCrcs;
    }

    public ReadOnlyMemory<byte> Bytes => bytes;

    public uint Length => (uint)Bytes.Length;

    public uint Crc32 => crc32;

    public IReadOnlyList<uint> PageCrcs => pageCrcs;

    public static DinPixieShowImage From(byte[] encoded) {
        ArgumentNullException.ThrowIfNull(encoded);
        if (encoded.Length < MinimumLength || encoded.Length % 4 != 0 || encoded.Length > DinPixieShowWriteController.MaximumLength) {
            throw new ArgumentException($"DIN Pixie show image length must be a multiple of 4, at least {MinimumLength} and at most {DinPixieShowWriteController.MaximumLength} bytes; it was {encoded.Length} bytes.", nameof(encoded));
        }

        // A 1000-byte image has 3 full pages and a 232-byte tail, giving 4 page CRCs.
        var pages = encoded.Length / 256;
        var tail = encoded.Length % 256;
        var pageCrcs = new uint[pages + (tail > 0 ? 1 : 0)];
        var crc = uint.MaxValue;
        for (var page = 0; page < pages; page++) {
            var pageCrc = Crc32Mpeg2.Compute(encoded.AsSpan(page * 256, 256));
            pageCrcs[page] = pageCrc;
            // The first page seeds the running CRC, and each later page is appended by combining
            // its CRC with its 256-byte length.
            crc = page == 0 ? pageCrc : Crc32Mpeg2.Combine(crc, pageCrc, 256);
        }
        if (tail != 0) {
            var tailCrc = Crc32Mpeg2.Compute(encoded.AsSpan(pages * 256, tail));
            crc = pages == 0 ? tailCrc : Crc32Mpeg2.Combine(crc, tailCrc, tail);
            // The image CRC covers only the real tail bytes. The last page CRC continues over 0xFF
            // padding to a full 256 bytes, which is 24 bytes for a 232-byte tail.
            Span<byte> padding = stackalloc byte[256 - tail];
            padding.Fill(0xFF);
            pageCrcs[pages] = Crc32Mpeg2.Update(tailCrc, padding);
        }
        return new DinPixieShowImage(encoded, crc, pageCrcs);
    }
}
