using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// A SHOW write body: the new image's total length and CRC32, then the delta page mask — 1 bit per 240-byte page,
/// bit set = write the page, all clear = verify the existing image only. An empty mask stands for a full write.
/// </summary>
public sealed record DinPixieShowWrite {
    public DinPixieShowWrite(uint TotalLength, uint Crc32, ReadOnlyMemory<byte> PageMask) {
        this.TotalLength = TotalLength;
        this.Crc32 = Crc32;
        this.PageMask = PageMask;
    }
    public uint TotalLength { get; init; }
    public uint Crc32 { get; init; }
    public ReadOnlyMemory<byte> PageMask { get; init; }
    public bool IsDelta => !PageMask.IsEmpty;
    /// <summary>
    /// A delta mask with no bit set asks only for verification; a full write is never verify-only.
    /// </summary>
    public bool IsVerifyOnly => IsDelta
        ? PageMask.Span.IndexOfAnyExcept((byte)0) < 0
        : false;
    public static DinPixieShowWrite Full(DinPixieShowImage image) {
        ArgumentNullException.ThrowIfNull(image);
        return new DinPixieShowWrite(image.Length, image.Crc32, ReadOnlyMemory<byte>.Empty);
    }
    public static DinPixieShowWrite Delta(DinPixieShowImage image, byte[] pageMask) {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(pageMask);
        if (pageMask.Length != DinPixieShowImage.PageMaskLength) { throw new ArgumentException($"The page mask must be exactly {DinPixieShowImage.PageMaskLength} bytes, not {pageMask.Length}", nameof(pageMask)); }
        // Rounds up to whole 240-byte pages, so a 500-byte image spans 3 pages (bits 0 to 2).
        int pages = (int)((image.Length + 240 - 1) / 240);
        // Bits past the last page must stay clear, which rules out writes beyond the image; bit n
        // is bit (n mod 8) of byte n/8.
        for (int bit = pages; bit < pageMask.Length * 8; ++bit) { if ((pageMask[bit >> 3] & (1 << (bit & 7))) is not 0) { throw new ArgumentException($"The page mask must not set bit {bit} beyond the page count {pages - 1}", nameof(pageMask)); } }
        // Cloned so later changes to the caller's array cannot alter the request.
        return new DinPixieShowWrite(image.Length, image.Crc32, (byte[])pageMask.Clone());
    }
    public byte[] ToPayload() {
        // Layout: length at 0, CRC32 at 4, then the mask; a full write has no mask, which makes an
        // 8-byte body.
        byte[] body = new byte[8 + PageMask.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(body, TotalLength);
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(4), Crc32);
        PageMask.Span.CopyTo(body.AsSpan(8));
        return body;
    }
    public void Deconstruct(out uint TotalLength, out uint Crc32, out ReadOnlyMemory<byte> PageMask) {
        TotalLength = this.TotalLength;
        Crc32 = this.Crc32;
        PageMask = this.PageMask;
    }
}

/// <summary>
/// A SHOW read request: read <see cref="Length"/> bytes at <see cref="Offset"/> of the stored image.
/// </summary>
public sealed record DinPixieShowRead {
    public DinPixieShowRead(uint Offset, uint Length) {
        this.Offset = Offset;
        this.Length = Length;
    }
    public uint Offset { get; init; }
    public uint Length { get; init; }
    /// <summary>
    /// Packs the request as the payload bytes that follow the op-id.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The range is empty or does not fit inside the stored image.
    /// </exception>
    public byte[] ToPayload() {
        // Widened to ulong so Offset + Length cannot wrap past uint and pass the bounds check.
        if (Length is 0 || (ulong)Offset + Length > DinPixieShowImage.ImageBytes) {
            throw new ArgumentOutOfRangeException(nameof(Length), $"Read [{Offset}, +{Length}) is not a non-empty range inside the image");
        }
        byte[] payload = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(payload, Offset);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4), Length);
        return payload;
    }
    public void Deconstruct(out uint Offset, out uint Length) {
        Offset = this.Offset;
        Length = this.Length;
    }
}

/// <summary>
/// The running SHOW op's cumulative counter: <see cref="Done"/> of <see cref="Total"/> bytes, with the <see cref="Phase"/> byte
/// that follows them. A report that carries the pair with no phase byte reads as phase 0.
/// </summary>
public sealed record DinPixieShowProgress {
    public DinPixieShowProgress(byte Phase, uint Done, uint Total) {
        this.Phase = Phase;
        this.Done = Done;
        this.Total = Total;
    }
    public byte Phase { get; init; }
    public uint Done { get; init; }
    public uint Total { get; init; }
    public static bool TryRead(ReadOnlySpan<byte> afterOpId, out DinPixieShowProgress? progress) {
        // Done and Total take 8 bytes; a phase byte may follow as the ninth, and any further bytes
        // are ignored.
        if (afterOpId.Length < 8) { progress = null; return false; }
        // Done is read from bytes 0-3 and Total from bytes 4-7, while the phase comes last on the
        // wire but first in the constructor.
        progress = new DinPixieShowProgress(afterOpId.Length > 8 ? afterOpId[8] : (byte)0, BinaryPrimitives.ReadUInt32LittleEndian(afterOpId), BinaryPrimitives.ReadUInt32LittleEndian(afterOpId[4..]));
        return true;
    }
    public void Deconstruct(out byte Phase, out uint Done, out uint Total) {
        Phase = this.Phase;
        Done = this.Done;
        Total = this.Total;
    }
}

/// <summary>
/// The counters an op carried after its op-id in a stated result block — every field the firmware left out reads as absent.
/// </summary>
public sealed record DinPixieShowOutcome {
    public static readonly DinPixieShowOutcome None = new(null, null, null, null, null);
    public DinPixieShowOutcome(uint? Length, uint? Crc32, bool? Valid, uint? ReadBytes, uint? ErasedBytes) {
        this.Length = Length;
        this.Crc32 = Crc32;
        this.Valid = Valid;
        this.ReadBytes = ReadBytes;
        this.ErasedBytes = ErasedBytes;
    }
    public uint? Length { get; init; }
    public uint? Crc32 { get; init; }
    public bool? Valid { get; init; }
    public uint? ReadBytes { get; init; }
    public uint? ErasedBytes { get; init; }
    public static DinPixieShowOutcome Read(ReadOnlyMemory<byte> detail) {
        // An empty or unparsable block yields the shared all-absent outcome instead of failing.
        if (detail.IsEmpty || !DinPixieEntries.TryRead(detail, readValues: false, out List<DinPixieEntry>? entries)) { return None; }
        uint? length = null, crc32 = null, readBytes = null, erasedBytes = null;
        bool? valid = null;
        foreach (DinPixieEntry entry in entries!) {
            // Entries without a UInt32 value are skipped, which leaves their field absent.
            if (!entry.TryGetUInt32(out uint value)) { continue; }
            switch (entry.Id) {
                case DinPixieParameterIds.ShowLength: length = value; break;
                case DinPixieParameterIds.Crc32Total: crc32 = value; break;
                // Any nonzero value counts as valid.
                case DinPixieParameterIds.ShowImageValid: valid = value > 0; break;
                case DinPixieParameterIds.ShowReadBytes: readBytes = value; break;
                case DinPixieParameterIds.ShowErasedBytes: erasedBytes = value; break;
            }
        }
        return new DinPixieShowOutcome(length, crc32, valid, readBytes, erasedBytes);
    }
    public void Deconstruct(out uint? Length, out uint? Crc32, out bool? Valid, out uint? ReadBytes, out uint? ErasedBytes) {
        Length = this.Length;
        Crc32 = this.Crc32;
        Valid = this.Valid;
        ReadBytes = this.ReadBytes;
        ErasedBytes = this.ErasedBytes;
    }
}
