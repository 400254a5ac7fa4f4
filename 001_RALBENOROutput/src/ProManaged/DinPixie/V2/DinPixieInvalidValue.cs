/*
 * Decodes a four-byte wire record: a little-endian 16-bit setting id, then an output byte and a
 * reason byte; TryParse reads only the first four bytes and returns false on shorter input.
 */
using System.Buffers.Binary;

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public readonly record struct DinPixieInvalidValue(
    ushort SettingId,
    byte Output,
    byte Reason)
{
    public const int WireBytes = 4;

    internal static bool TryParse(
        ReadOnlySpan<byte> source,
        out DinPixieInvalidValue value)
    {
        if (source.Length < 4)
        {
            value = default;
            return false;
        }

        value = new DinPixieInvalidValue(
            BinaryPrimitives.ReadUInt16LittleEndian(source),
            source[2],
            source[3]);
        return true;
    }
}
