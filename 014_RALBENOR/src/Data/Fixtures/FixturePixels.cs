using RALBENOR.Data.Enums;
using System.Collections.Immutable;

namespace RALBENOR.Data.Fixtures;

/// <summary>
/// Decomposition of a fixture into individual pixels (heads) for pixel effects.
///
/// <para>A pixel takes one colour channel of each distinct colour function the fixture carries;
/// the fixture's colour channels, in channel-map order, are split into consecutive runs of that
/// width. Fine channels are not counted on their own — each is paired with its coarse partner.</para>
///
/// <para>Single-head RGB and RGBW lighting fall out of this as a single-pixel fixture. Derived
/// purely from a <see cref="FixtureRecord"/>'s channel map, so every record source gets it.</para>
/// </summary>
public static class FixturePixels
{
    /// <summary>
    /// Upper bound on the colour channels of one pixel; sizes the scratch buffers.
    /// </summary>
    public const int MaxChannelsPerPixel = 16;

    /// <summary>
    /// One past the largest defined <see cref="ChannelType"/> value.
    /// </summary>
    private static readonly int FunctionCount = Enum.GetValues<ChannelType>().Max(x => (int)x) + 1;

    /// <summary>
    /// Count of pixels: the colour channels divided by the colour channels of one head. Zero when
    /// the fixture has no colour channels.
    /// </summary>
    public static int Count(FixtureRecord fixture)
    {
        (int head, int colours) = HeadGeometry(fixture.Channels);

        // Integer division drops a trailing partial head: 7 colour channels with a 3-wide head
        // give 2 pixels, and the last channel belongs to none.
        return head == 0 ? 0 : colours / head;
    }

    /// <summary>
    /// The colour channels of pixel <paramref name="pixel"/>, as positions in the channel map,
    /// written into <paramref name="channelIndices"/>. Returns 0 for an out-of-range pixel.
    /// </summary>
    public static int ChannelsOf(FixtureRecord fixture, int pixel, Span<int> channelIndices)
    {
        ImmutableArray<ChannelRecord> channels = fixture.Channels;
        (int head, int colours) = HeadGeometry(channels);

        // Rejects a pixel whose run would pass the end of the colour channels, so a partial
        // trailing head never yields a short run.
        if (head == 0 || pixel < 0 || (pixel + 1) * head > colours)
        {
            return 0;
        }

        int first = pixel * head;
        int visited = 0;
        int written = 0;

        // Stops once a full head is written, so channelIndices must hold at least head entries;
        // callers size it with MaxChannelsPerPixel.
        for (int i = 0; i < channels.Length && written < head; i++)
        {
            if (!IsColourChannel(channels[i]))
            {
                continue;
            }

            // Counts only coarse colour channels, so pixel 1 of an RGB fixture starts at the
            // fourth such channel whatever non-colour channels sit between.
            if (visited++ >= first)
            {
                channelIndices[written++] = i;
            }
        }

        return written;
    }

    /// <summary>
    /// Decodes the colour channels (RGB, RGBW or CMY) of pixel <paramref name="pixel"/>, each with
    /// its fine partner where one exists.
    /// </summary>
    public static bool TryGetColour(FixtureRecord fixture, int pixel, out PixelColour colour)
    {
        Span<int> channels = stackalloc int[MaxChannelsPerPixel];
        // An out-of-range pixel leaves an empty span, and TryDecode then fails on it.
        channels = channels[..ChannelsOf(fixture, pixel, channels)];

        return TryDecode(fixture.Channels, channels, out colour);
    }

    /// <summary>
    /// Splits (red, green, blue) — which arrive already scaled by the pixel's dimmer — into the
    /// values of pixel <paramref name="pixel"/>'s channels, returning their count. An RGBW pixel
    /// moves the white-share of its colour into the white channel.
    ///
    /// <para>Every remaining colour channel of the pixel is written with zero; only the CMY
    /// members of a CMY pixel are skipped.</para>
    /// </summary>
    public static int LevelsOf(FixtureRecord fixture, int pixel, ushort red, ushort green, ushort blue, Span<PixelLevel> levels)
    {
        Span<int> channels = stackalloc int[MaxChannelsPerPixel];
        channels = channels[..ChannelsOf(fixture, pixel, channels)];

        ImmutableArray<ChannelRecord> all = fixture.Channels;

        if (!TryDecode(all, channels, out PixelColour colour))
        {
            return 0;
        }

        int written = 0;

        // CMY is chosen only when no full red, green and blue triple exists, since TryDecode tries
        // RGB first.
        if (colour.Model == ColorModel.CMY)
        {
            // CMY is subtractive: each component is the inverse of its RGB counterpart.
            levels[written++] = new PixelLevel(colour.Red, (ushort)(ushort.MaxValue - red));
            levels[written++] = new PixelLevel(colour.Green, (ushort)(ushort.MaxValue - green));
            levels[written++] = new PixelLevel(colour.Blue, (ushort)(ushort.MaxValue - blue));
        }
        else
        {
            // Whatever is red and green and blue together moves into the white channel; the
            // colour channels carry only the rest.
            ushort white = colour.White.Exists ? Math.Min(red, Math.Min(green, blue)) : (ushort)0;

            // white is the minimum of the three, so these subtractions cannot go below zero.
            levels[written++] = new PixelLevel(colour.Red, (ushort)(red - white));
            levels[written++] = new PixelLevel(colour.Green, (ushort)(green - white));
            levels[written++] = new PixelLevel(colour.Blue, (ushort)(blue - white));

            if (colour.White.Exists)
            {
                levels[written++] = new PixelLevel(colour.White, white);
            }
        }

        // Every other channel of the head gets an explicit value — zero-valued ones included.
        foreach (int channel in channels)
        {
            // Skips the channels already written above; for a plain RGB pixel White.Coarse is the
            // None channel's index and matches none of these.
            if (channel == colour.Red.Coarse || channel == colour.Green.Coarse
                || channel == colour.Blue.Coarse || channel == colour.White.Coarse)
            {
                continue;
            }

            // Extra CMY members of a CMY head, such as a second cyan, are left out rather than
            // zeroed.
            if (colour.Model == ColorModel.CMY && all[channel].Metadata.Function.IsCmyComponent())
            {
                continue;
            }

            // The levels span needs room for the three or four colour entries plus every other
            // channel of the head.
            levels[written++] = new PixelLevel(Resolution(all, channel), 0);
        }

        return written;
    }

    /// <summary>
    /// Finds a colour triple among the channels of a head — the coarse channel of each component,
    /// paired with its fine partner wherever one stands alongside it.
    /// </summary>
    private static bool TryDecode(ImmutableArray<ChannelRecord> all, ReadOnlySpan<int> channels, out PixelColour colour)
    {
        // Takes the first channel of each function within the head; later duplicates are not used
        // as components.
        int red = IndexOf(all, channels, ChannelType.Red);

        if (red >= 0)
        {
            int green = IndexOf(all, channels, ChannelType.Green);
            int blue = IndexOf(all, channels, ChannelType.Blue);

            if (green >= 0 && blue >= 0)
            {
                int white = IndexOf(all, channels, ChannelType.White);

                colour = new PixelColour(
                    ColorModel.RGB,
                    Resolution(all, red),
                    Resolution(all, green),
                    Resolution(all, blue),
                    white >= 0 ? Resolution(all, white) : PixelChannel.None);

                return true;
            }
        }

        int cyan = IndexOf(all, channels, ChannelType.Cyan);

        if (cyan >= 0)
        {
            int magenta = IndexOf(all, channels, ChannelType.Magenta);

            if (magenta >= 0)
            {
                int yellow = IndexOf(all, channels, ChannelType.Yellow);

                if (yellow >= 0)
                {
                    colour = new PixelColour(
                        ColorModel.CMY,
                        Resolution(all, cyan),
                        Resolution(all, magenta),
                        Resolution(all, yellow),
                        PixelChannel.None);

                    return true;
                }
            }
        }

        colour = default;

        return false;
    }

    /// <summary>
    /// Returns a position in the full channel map, not in the head span, so callers index all with
    /// it directly.
    /// </summary>
    private static int IndexOf(ImmutableArray<ChannelRecord> all, ReadOnlySpan<int> channels, ChannelType function)
    {
        foreach (int i in channels)
        {
            if (all[i].Metadata.Function == function)
            {
                return i;
            }
        }

        return -1;
    }

    private static PixelChannel Resolution(ImmutableArray<ChannelRecord> all, int coarse)
    {
        return new PixelChannel(coarse, FineOf(all, coarse));
    }

    /// <summary>
    /// Position (in <paramref name="all"/>) of <paramref name="coarse"/>'s fine partner, or -1.
    /// Pairing is by function and channel-map proximity — a 16-bit reading is its coarse and fine
    /// bytes side by side.
    /// </summary>
    private static int FineOf(ImmutableArray<ChannelRecord> all, int coarse)
    {
        // Functions with no fine variant never pair, and the result is -1.
        ChannelType? function = all[coarse].Metadata.Function.FineVariant();

        if (function is null)
        {
            return -1;
        }

        int offset = all[coarse].Offset;
        int best = -1;
        int bestDistance = int.MaxValue;

        // Scans the whole map, not just this head, so the nearest fine channel by DMX offset wins;
        // with equal distances the earlier one is kept.
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].Metadata.Function != function.Value)
            {
                continue;
            }

            int distance = Math.Abs(all[i].Offset - offset);

            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }

    /// <summary>
    /// A colour channel that is not itself the fine byte of another.
    /// </summary>
    private static bool IsColourChannel(ChannelRecord channel)
    {
        // Fine bytes are excluded so a 16-bit component counts once in head width and pixel runs.
        return channel.Metadata.IsColorChannel && !channel.Metadata.IsFineChannel;
    }

    /// <summary>
    /// The geometry of a head: how many colour channels one pixel uses, and how many colour
    /// channels the fixture has in total.
    /// </summary>
    private static (int head, int colours) HeadGeometry(ImmutableArray<ChannelRecord> channels)
    {
        // One flag per ChannelType value; the width is read off the enum rather than written
        // down, so a value added later cannot fall outside it.
        Span<bool> distinct = stackalloc bool[FunctionCount];
        int head = 0;
        int colours = 0;

        foreach (ChannelRecord channel in channels)
        {
            if (!IsColourChannel(channel))
            {
                continue;
            }

            colours++;

            // A function outside the flag range is still counted in colours but never widens the
            // head.
            int function = (int)channel.Metadata.Function;

            if ((uint)function < (uint)distinct.Length && !distinct[function])
            {
                distinct[function] = true;
                // Head width is the number of distinct coarse colour functions: red, green, blue
                // and white give 4 whatever the total channel count.
                head++;
            }
        }

        return (head, colours);
    }
}
