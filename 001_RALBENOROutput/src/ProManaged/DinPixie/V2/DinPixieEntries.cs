/*
 * Reads and writes TLV entry lists. Each entry is a little-endian u16 id, then an output byte in
 * config lists only, then a size byte and that many value bytes. TryRead walks a buffer into
 * entries whose values are slices of it, and DinPixieEntryWriter appends entries in the same
 * layout.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>TLV entry: id LE16, [output u8 - config only], size u8, value.</summary>
public readonly record struct DinPixieEntry(ushort Id, byte Output, ReadOnlyMemory<byte> Value)
{
    /// <summary>Reads a 1-, 2- or 4-byte little-endian value.</summary>
    public bool TryGetUInt32(out uint value)
    {
        // Only lengths 1, 2 and 4 decode; a 3-byte or empty value returns false with value 0.
        var span = Value.Span;
        switch (span.Length)
        {
            case 1: value = span[0]; return true;
            case 2: value = BinaryPrimitives.ReadUInt16LittleEndian(span); return true;
            case 4: value = BinaryPrimitives.ReadUInt32LittleEndian(span); return true;
            default: value = 0; return false;
        }
    }
}

/// <summary>Parses a TLV entry list; a truncated entry fails the whole read.</summary>
public static class DinPixieEntries
{
    /// <param name="payload">Entries only - the payload head is the caller's.</param>
    public static bool TryRead(ReadOnlyMemory<byte> payload, bool config, out List<DinPixieEntry> entries)
    {
        var list = new List<DinPixieEntry>();
        entries = new List<DinPixieEntry>();
        // The size is the last header byte: offset 2 for state entries, and offset 3 for config
        // entries, after the output byte.
        int header = config ? 4 : 3;

        var span = payload.Span;
        int offset = 0;
        while (offset < span.Length)
        {
            // For example, state bytes 01 00 02 AA BB give id 1, size 2 and value AA BB, and the
            // offset moves by 5. A leftover shorter than a header, or a size past the end, fails
            // the read and leaves entries empty rather than partial.
            if (span.Length - offset < header) return false;

            int size = span[offset + header - 1];
            if (span.Length - offset - header < size) return false;

            // Non-config entries get Output byte.MaxValue, and the value is a slice of payload
            // rather than a copy.
            list.Add(new DinPixieEntry(
                BinaryPrimitives.ReadUInt16LittleEndian(span[offset..]),
                config ? span[offset + 2] : byte.MaxValue,
                payload.Slice(offset + header, size)));

            offset += header + size;
        }

        entries = list;
        return true;
    }
}

/// <summary>TLV body writer for Put. Entries over 255 bytes are rejected -
/// the size byte cannot carry them.</summary>
public sealed class DinPixieEntryWriter
{
    private readonly List<byte> _bytes = new();

    public DinPixieEntryWriter Put(ushort id, ReadOnlySpan<byte> value)
    {
        // The size check runs before any byte is appended, so a rejected value leaves the buffer
        // unchanged.
        CheckSize(value);
        AddId(id);
        _bytes.Add((byte)value.Length);
        _bytes.AddRange(value.ToArray());
        return this;
    }

    /// <summary>Single-byte convenience.</summary>
    public DinPixieEntryWriter PutU8(ushort id, byte value) => Put(id, stackalloc byte[] { value });

    public DinPixieEntryWriter PutConfig(ushort id, byte output, ReadOnlySpan<byte> value)
    {
        CheckSize(value);
        AddId(id);
        _bytes.Add(output);
        _bytes.Add((byte)value.Length);
        _bytes.AddRange(value.ToArray());
        return this;
    }

    public byte[] ToArray() => _bytes.ToArray();

    /// <summary>
    /// Low byte first, matching the little-endian id that TryRead reads.
    /// </summary>
    private void AddId(ushort id) { _bytes.Add((byte)id); _bytes.Add((byte)(id >> 8)); }

    private static void CheckSize(ReadOnlySpan<byte> value)
    {
        if (value.Length > byte.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(value), "entry value too large for the TLV size byte");
    }
}
