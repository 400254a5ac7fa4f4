using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using RALBENOR.Data.Models;

namespace RALBENOR.Data.Fixtures;

public static class SixteenBitHelper
{
    /// <summary>
    /// Any negative byte counts as unset. Only values above -1 are treated as present.
    /// </summary>
    public const int NotSet = -1;

    /// <summary>
    /// Returns whether the two DMX values indicate a 16-bit pair and which half is the
    /// fine (high) byte.
    /// </summary>
    public static (bool Is16Bit, bool IsFine, int? Value) Analyze(int lowByte, int highByte)
    {
        // The high byte is checked first, so when both bytes are set the result reports the fine
        // half and its value.
        if (highByte > NotSet) return (true, true, highByte);
        if (lowByte > NotSet) return (true, false, lowByte);
        return (false, false, null);
    }

    /// <summary>
    /// True when either byte is set, marking the fixture as a 16-bit pair.
    /// </summary>
    public static bool Is16Bit(int lowByte, int highByte) => lowByte > NotSet || highByte > NotSet;

    /// <summary>
    /// True when the high (fine) byte is present — the fixture has a fine partner.
    /// </summary>
    public static bool IsFineChannel(int highByte) => highByte > NotSet;

    /// <summary>
    /// True when the low (coarse) byte is present — the fixture has a coarse partner.
    /// </summary>
    public static bool IsCoarseChannel(int lowByte) => lowByte > NotSet;

    /// <summary>
    /// Rebuilds a 16-bit value from its low (coarse) and high (fine) DMX bytes.
    /// </summary>
    public static double Combine(double leastSignificantPart, double mostSignificantPart)
    {
        // The byte casts drop any fraction. For example, Combine(45, 1) returns 1 * 256 + 45 =
        // 301.
        var low = (byte)leastSignificantPart;
        var high = (byte)mostSignificantPart;
        return (high << 8) | low;  // Combine as 16-bit
    }

    /// <summary>
    /// Splits a 16-bit value into its low (coarse) and high (fine) DMX bytes.
    /// </summary>
    /// <returns>(lowByte, highByte) where lowByte is the coarse channel (0-255) and highByte is the fine channel (0-255).</returns>
    public static (double lowByte, double highByte) Separate(double value)
    {
        // The value is rounded and then clamped to 0–65535 before splitting. For example, 300.6
        // becomes 301, giving (45, 1), and 70000 becomes 65535, giving (255, 255).
        int intValue = (int)Math.Clamp(Math.Round(value), 0, 65535);
        var lowByte = (byte)(intValue & 0xFF);           // coarse
        var highByte = (byte)((intValue >> 8) & 0xFF);   // fine
        return (lowByte, highByte);
    }

    /// <summary>
    /// True when the channel is the high (fine) half of a 16-bit pair, either because its
    /// function is a fine variant or because its enriched metadata marks it as 16-bit fine.
    /// </summary>
    public static bool IsFine(ChannelRecord channel) =>
        channel.Metadata.Function.IsFineVariant() ||
        (channel.EnrichedMetadata?.Is16BitFine == true);

    /// <summary>
    /// Returns the offset of this channel's fine partner, or -1 when none is paired.
    /// Tries the strong signal first (EnrichedMetadata paired channel IDs) and falls back
    /// to the curated metadata graph via <see cref="ChannelTypeExtensions.FineVariant"/>.
    /// </summary>
    public static int FinePartnerOf(ImmutableArray<ChannelRecord> channels, int coarse)
    {
        var channel = channels[coarse];

        // If enriched metadata is present, its answer is final. A missing pair here returns -1 and
        // never falls back to the function graph.
        if (channel.EnrichedMetadata is { } enriched)
        {
            if (!enriched.Is16BitCoarse || enriched.PairedChannelId is not { } fineId) return -1;

            for (int i = 0; i < channels.Length; i++)
            {
                // The coarse channel is skipped so a channel can never be paired with itself.
                if (i == coarse) continue;
                var candidate = channels[i].EnrichedMetadata;
                // A candidate must be marked as 16-bit fine and carry the attribute ID that the
                // coarse channel names as its pair.
                if (candidate is { Is16BitFine: true } && candidate.AttribId == fineId) return i;
            }
            return -1;
        }

        // This returns -1 when the channel's function has no fine variant.
        if (channel.Metadata.Function.FineVariant() is not { } fineVariant) return -1;

        // Pick the fine channel with the lowest absolute offset gap to the coarse channel.
        // 16-bit pairs are adjacent on the wire, so this finds the natural partner without
        // requiring structured metadata.
        int bestIdx = -1;
        // The strict less-than below means that, when gaps tie, the first matching index wins. If
        // no channel matches, the result stays -1.
        int bestGap = int.MaxValue;
        for (int i = 0; i < channels.Length; i++)
        {
            if (channels[i].Metadata.Function != fineVariant) continue;
            int gap = Math.Abs(channels[i].Offset - channel.Offset);
            if (gap < bestGap) { bestGap = gap; bestIdx = i; }
        }
        return bestIdx;
    }
}
