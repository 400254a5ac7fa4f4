/*
 * Packs an oscillator into a six-byte parameter block and its fader targets into a slot encoding.
 * Targets become either a range (tag 0, start, count) or an explicit list (tag 1, count, slots),
 * with ushorts written little-endian by BinaryWriter.
 */
using System.IO;
using RALBENOR.Data.Models.State;

namespace RALBENOR.Data.Services.ShowPackage;

public static class OscillatorEncoder
{
    public static byte[] EncodeParameters(OscillatorState osc)
    {
        var payload = new byte[6];
        payload[0] = (byte)osc.Func;
        // Phase, Shape and Speed go through Enc unscaled, so values outside 0–255 are clamped.
        payload[1] = Enc(osc.Phase);
        payload[2] = Enc(osc.Shape);
        payload[3] = Enc(osc.Speed);
        // Chase 0 gives 127.5, which Math.Round rounds to even, yielding 128.
        payload[4] = Enc((osc.Chase + 100.0) / 200.0 * 255.0); // -100→0, +100→255
        // Amount 0..1 maps to 0..255; for example, 0.5 encodes as 128.
        payload[5] = Enc(osc.Amount * 255.0);
        return payload;
    }

    public static byte[] EncodeTargets(
        ImmutableListWithValueSemantics<Guid> faderIds,
        IReadOnlyDictionary<Guid, int> guidToSlot)
    {
        // Ids without a slot are dropped; duplicate slots are kept, which makes the list
        // non-contiguous.
        var slots = faderIds
            .Where(guidToSlot.ContainsKey)
            .Select(id => guidToSlot[id])
            .OrderBy(x => x)
            .ToList();

        // With no targets, the output is three bytes: tag 1 and count 0.
        if (slots.Count == 0)
        {
            using var ms0 = new MemoryStream();
            using var bw0 = new BinaryWriter(ms0);
            bw0.Write((byte)1); // ExplicitList
            bw0.Write((ushort)0);
            return ms0.ToArray();
        }

        // Check contiguous
        var contiguous = true;
        // [4,5,6] gives a range: tag 0, start 4, count 3, five bytes in total. [4,6] gives a list:
        // tag 1, count 2, then 4 and 6, seven bytes. A single slot counts as a range of one.
        for (var i = 1; i < slots.Count; i++)
        {
            if (slots[i] != slots[i - 1] + 1)
            {
                contiguous = false;
                break;
            }
        }

        if (contiguous)
        {
            using var ms1 = new MemoryStream();
            using var bw1 = new BinaryWriter(ms1);
            bw1.Write((byte)0); // Range
            bw1.Write((ushort)slots[0]);
            bw1.Write((ushort)slots.Count);
            return ms1.ToArray();
        }

        using var ms2 = new MemoryStream();
        using var bw2 = new BinaryWriter(ms2);
        bw2.Write((byte)1); // ExplicitList
        bw2.Write((ushort)slots.Count);
        foreach (var s in slots)
            bw2.Write((ushort)s);
        return ms2.ToArray();
    }

    /// <summary>
    /// Rounds to nearest with midpoints going to even, then clamps to 0–255.
    /// </summary>
    private static byte Enc(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
}
