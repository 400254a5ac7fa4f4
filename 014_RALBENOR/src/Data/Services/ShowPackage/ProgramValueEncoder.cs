/*
 * Encodes one program's slot values in up to three layouts and returns the shortest. Dense is a
 * tag byte followed by every value. Sparse is a tag, a count, then index/value pairs for the
 * non-zero slots. Delta is a tag, a base program index, a count, then index/value pairs for slots
 * that differ from the base. Counts and slot indices take one byte when slotIndexSize is 1 and two
 * bytes otherwise.
 */
namespace RALBENOR.Data.Services.ShowPackage;

public static class ProgramValueEncoder
{
    public static byte[] EncodeDense(ReadOnlySpan<byte> values)
    {
        var result = new byte[1 + values.Length];
        result[0] = ShowPackageConstants.EncodingDense;
        values.CopyTo(result.AsSpan(1));
        return result;
    }

    public static byte[] EncodeSparse(ReadOnlySpan<byte> values, byte slotIndexSize)
    {
        var nonZeroEntries = new List<(int SlotIndex, byte Value)>();
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] != 0)
                nonZeroEntries.Add((i, values[i]));
        }

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write(ShowPackageConstants.EncodingSparse);
        // Example with 10 slots, two of them non-zero, and slotIndexSize 1: sparse is 1 + 1 + 2×2
        // = 6 bytes, while dense is 11 bytes.
        WriteSlotIndex(bw, nonZeroEntries.Count, slotIndexSize);

        foreach (var (slotIndex, value) in nonZeroEntries)
        {
            WriteSlotIndex(bw, slotIndex, slotIndexSize);
            bw.Write(value);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// baseValues must be at least as long as values, or the comparison loop indexes past its end.
    /// </summary>
    public static byte[] EncodeDelta(ReadOnlySpan<byte> values, ReadOnlySpan<byte> baseValues, byte baseProgramIndex, byte slotIndexSize)
    {
        var changedEntries = new List<(int SlotIndex, byte Value)>();
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] != baseValues[i])
                changedEntries.Add((i, values[i]));
        }

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write(ShowPackageConstants.EncodingDelta);
        bw.Write(baseProgramIndex);
        WriteSlotIndex(bw, changedEntries.Count, slotIndexSize);

        foreach (var (slotIndex, value) in changedEntries)
        {
            WriteSlotIndex(bw, slotIndex, slotIndexSize);
            bw.Write(value);
        }

        return ms.ToArray();
    }

    public static byte[] PickSmallest(ReadOnlySpan<byte> values, byte[]? baseValues, byte baseProgramIndex, byte slotIndexSize)
    {
        var dense = EncodeDense(values);
        var sparse = EncodeSparse(values, slotIndexSize);

        if (baseValues is null)
            return dense.Length <= sparse.Length ? dense : sparse;

        var delta = EncodeDelta(values, baseValues, baseProgramIndex, slotIndexSize);
        var best = dense;
        if (sparse.Length < best.Length) best = sparse;
        if (delta.Length < best.Length) best = delta;
        return best;
    }

    private static void WriteSlotIndex(BinaryWriter bw, int value, byte slotIndexSize)
    {
        // Any size other than 1 writes a little-endian ushort; values beyond the chosen width keep
        // only their low bits.
        if (slotIndexSize == 1)
            bw.Write((byte)value);
        else
            bw.Write((ushort)value);
    }
}
