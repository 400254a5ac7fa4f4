using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
namespace RALBENOR.Output.ProManaged.DinPixie.V2;

/// <summary>
/// Decodes the config read-back into a <see cref="DinPixieConfigValues"/> snapshot and the
/// <see cref="DinPixieClamp"/> list.
/// </summary>
/// <remarks>
/// Layout: offset 0 is the revision (u32 LE); the value table follows as three length-prefixed
/// sections, in order simple entries, profiles, clamps. A section that overruns the block is unreadable.
/// </remarks>
public static class DinPixieConfigBlock
{
    /// <summary>One clamp: two little-endian 32-bit masks and a trailing byte.</summary>
    public const int ClampBytes = 9;

    private const int RevisionBytes = 4;
    /// <summary>
    /// The value table starts right after the revision word, so this equals the revision size.
    /// </summary>
    private const int ValueTableOffset = 4;
    private const int SectionHeaderBytes = 4;

    /// <summary>Tries to decode the block; false when it is too short or a section runs past the block.</summary>
    public static bool TryRead(ReadOnlyMemory<byte> block, [NotNullWhen(true)] out DinPixieConfigValues? values, out IReadOnlyList<DinPixieClamp> clamps)
    {
        values = null;
        clamps = Array.Empty<DinPixieClamp>();
        // A block shorter than the revision word holds nothing readable; the out values stay null
        // and empty.
        if (block.Length < RevisionBytes)
        {
            return false;
        }

        var revision = BinaryPrimitives.ReadUInt32LittleEndian(block.Span);
        var offset = ValueTableOffset;
        // Sections are read in fixed order and each read advances the offset, so any failure stops
        // the decode before later sections are looked at.
        if (!TryReadSection(block, ref offset, out var simple) ||
            !TryReadSection(block, ref offset, out var profiles) ||
            !TryReadSection(block, ref offset, out var clampSection))
        {
            return false;
        }

        var values0 = new Dictionary<DinPixieConfigKey, uint>(simple.Count);
        foreach (var entry in simple)
        {
            if (!entry.TryGetUInt32(out var value))
            {
                return false;                  // simple values must fit u32
            }

            // A repeated key overwrites the earlier value, so the last entry wins.
            values0[new DinPixieConfigKey(entry.Id, entry.Output)] = value;
        }

        // A set, so a duplicate profile key is kept once.
        var bundles = new HashSet<DinPixieConfigKey>();
        foreach (var entry in profiles)
        {
            if (!entry.Value.IsEmpty)
            {
                return false;                  // profile entries carry no value bytes
            }

            bundles.Add(new DinPixieConfigKey(entry.Id, entry.Output));
        }

        var clampList = new List<DinPixieClamp>(clampSection.Count);
        foreach (var entry in clampSection)
        {
            // Each clamp is exactly nine bytes: a mask at offset 0, a mask at offset 4 and one
            // byte at offset 8.
            if (entry.Value.Length != ClampBytes)
            {
                return false;
            }

            var span = entry.Value.Span;
            clampList.Add(new DinPixieClamp(
                entry.Id,
                entry.Output,
                BinaryPrimitives.ReadUInt32LittleEndian(span),
                BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(4)),
                span[8]));
        }

        // Values and clamps are only published once every section decodes, so a failure never
        // leaves partial results.
        values = new DinPixieConfigValues(revision, values0, bundles);
        clamps = clampList;
        return true;
    }

    private static bool TryReadSection(ReadOnlyMemory<byte> block, ref int offset, out List<DinPixieEntry> entries)
    {
        entries = [];
        if (block.Length - offset < SectionHeaderBytes)
        {
            return false;
        }

        // The length field is only 16 bits, so a section holds at most 65535 bytes, yet the header
        // counts as four bytes.
        int byteLength = BinaryPrimitives.ReadUInt16LittleEndian(block.Span[offset..]);
        offset += SectionHeaderBytes;
        if (block.Length - offset < byteLength)
        {
            return false;
        }

        var parsed = DinPixieEntries.TryRead(block.Slice(offset, byteLength), true, out entries);
        // The offset advances even when parsing fails; callers stop on false, so the advanced
        // offset is not used.
        offset += byteLength;
        return parsed;
    }
}
