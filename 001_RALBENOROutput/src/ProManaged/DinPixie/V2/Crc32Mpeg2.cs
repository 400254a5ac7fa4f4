/*
 * Computes CRC-32/MPEG-2, which is MSB-first with polynomial 0x04C11DB7, seed 0xFFFFFFFF and no
 * final XOR. Update consumes eight bytes per step through a 2048-entry slicing table and then
 * finishes byte by byte. Combine joins two CRCs without rereading data by multiplying modulo the
 * polynomial by x raised to eight times the second length. It uses the Powers table of repeated
 * squares for this.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public static class Crc32Mpeg2
{
    /// <summary>
    /// Slice k (entries k*256 to k*256+255) gives a byte's CRC contribution when k zero bytes
    /// follow it. Slice 0 is the plain byte table.
    /// </summary>
    private static readonly uint[] Table = BuildTable();

    /// <summary>
    /// Entry k holds x^(2^k) mod the polynomial, starting from 2, which is x^1.
    /// </summary>
    private static readonly uint[] Powers = BuildPowers();

    public const uint Seed = 0xFFFF_FFFFu;

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        var crc = Update(Seed, data);

        return crc;
    }

    /// <summary>
    /// The result can be fed back as crc, so Update(Update(Seed, A), B) equals Compute(A || B).
    /// Empty data returns crc unchanged.
    /// </summary>
    public static unsafe uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        ref var table = ref MemoryMarshal.GetArrayDataReference(Crc32Mpeg2.Table);

        ref var tBase = ref MemoryMarshal.GetReference(data);

        nuint offset = 0;

        var Length = (nuint)data.Length;

        // word0 carries the running CRC in its first four bytes. Its top byte has seven bytes
        // after it in the block and so uses slice 7, while the last byte of word1 uses slice 0.
        while (Length - offset >= sizeof(uint) * 2)
        {
            var word0 = crc ^ ReadBigEndianUInt32(ref Unsafe.Add(ref tBase, offset));

            var word1 = ReadBigEndianUInt32(ref Unsafe.Add(ref tBase, offset + sizeof(uint)));

            crc =
                Unsafe.Add(ref table, 0x0000_0700 + (int)(word0 >> 24)) ^
                Unsafe.Add(ref table, 0x0000_0600 + (int)((word0 >> 16) & 0xFF)) ^
                Unsafe.Add(ref table, 0x0000_0500 + (int)((word0 >> 8) & 0xFF)) ^
                Unsafe.Add(ref table, 0x0000_0400 + (int)(word0 & 0xFF)) ^

                Unsafe.Add(ref table, 0x0000_0300 + (int)(word1 >> 24)) ^
                Unsafe.Add(ref table, 0x0000_0200 + (int)((word1 >> 16) & 0xFF)) ^
                Unsafe.Add(ref table, 0x0000_0100 + (int)((word1 >> 8) & 0xFF)) ^
                Unsafe.Add(ref table, 0x0000_0000 + (int)(word1 & 0xFF));

            offset += sizeof(uint) * 2;
        }

        while (offset < Length)
        {
            // Fewer than eight bytes remain here. Each one is folded in with slice 0.
            crc = (crc << 8) ^ Unsafe.Add(ref table, (int)(((crc >> 24) ^ Unsafe.Add(ref tBase, offset)) & 0xFF));

            offset += 1;
        }

        return crc;
    }

    /// <summary>
    /// Combines the CRC of two logical byte sequences:
    /// crcA = Compute(A),
    /// crcB = Compute(B),
    /// where lengthB = |B| in bytes.
    /// Returns Compute(A || B).
    /// </summary>
    public static uint Combine(uint crcA, uint crcB, long lengthB)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(lengthB);

        // Compute(A || B) differs from crcB only by (crcA ^ Seed) shifted across B's 8*lengthB
        // bits. When lengthB is 0 the shift is 1 and crcB is Seed, so the result is crcA.
        var shift = Crc32Mpeg2.GetLengthShift((ulong)lengthB);

        var finalValue = crcB ^ Crc32Mpeg2.Multiply(crcA ^ Seed, shift);

        return finalValue;
    }

    /// <summary>
    /// Builds x^(8*length) by binary exponentiation. Bit 0 of length stands for x^8, which is
    /// Powers[3], so i starts at 3. For length 3 (binary 11) it multiplies Powers[3] and Powers[4]
    /// to give x^24.
    /// </summary>
    private static uint GetLengthShift(ulong length)
    {
        var result = 1u;

        var i = 3;

        while (length != 0)
        {
            if ((length & 1) != 0)
            {
                result = Crc32Mpeg2.Multiply(result, Crc32Mpeg2.Powers[i]);
            }

            length >>= 1;

            i++;
        }

        return result;
    }

    /// <summary>
    /// Multiplies two polynomials over GF(2), reduced by 0x04C11DB7, using Horner's method. For
    /// each bit of right from high to low, it shifts and reduces the accumulator, then XORs in left
    /// if that bit is set.
    /// </summary>
    private static uint Multiply(uint left, uint right)
    {
        uint crc = 0;

        for (var i = 31; i >= 0; i--)
        {
            crc = (crc & 0x8000_0000u) != 0
                ? ((crc << 1) ^ 0x04C1_1DB7u)
                : (crc << 1);

            if (((right >> (i & 31)) & 1) != 0)
            {
                crc ^= left;
            }
        }

        return crc;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256 * 8];

        for (var value = 0u; value < 256; value++)
        {
            var crc = value << 24;

            for (var j = 0; j < 8; j++)
            {
                crc = (crc & 0x8000_0000) != 0
                    ? (crc << 1) ^ 0x04C11DB7u
                    : (crc << 1);
            }

            table[value] = crc;
        }

        // Each slice is the previous one advanced by one zero byte, using slice 0 to reduce the
        // byte shifted out.
        for (var i = 1; i < 8; i++)
        {
            for (var j = 0; j < 256; j++)
            {
                var previous = table[(i - 1) * 256 + j];

                table[i * 256 + j] = (previous << 8) ^ table[previous >>> 24];
            }
        }

        return table;
    }

    private static uint[] BuildPowers()
    {
        // 78 entries cover every index GetLengthShift can reach, which is at most 66 for a 64-bit
        // length.
        var table = new uint[39 * 2];

        table[0] = 2;

        for (var index = 1; index < table.Length; index++)
        {
            table[index] = Crc32Mpeg2.Multiply(table[index - 1], table[index - 1]);
        }

        return table;
    }

    /// <summary>
    /// Reads four bytes so that the first byte in memory becomes the most significant one, matching
    /// the MSB-first order the table lookups expect.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint ReadBigEndianUInt32(ref byte source)
    {
        var value = Unsafe.ReadUnaligned<uint>(ref source);

        return BitConverter.IsLittleEndian
            ? BinaryPrimitives.ReverseEndianness(value)
            : value;
    }
}
