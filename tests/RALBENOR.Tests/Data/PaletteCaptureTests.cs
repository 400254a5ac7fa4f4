/*
 * Checks palette capture and resolution. Capture reads a byte per channel from the given fixtures
 * for the requested attribute families; a value every fixture holds becomes shared, otherwise each
 * fixture keeps its own. Resolve then turns a palette family into the channel values one fixture
 * should receive, given every known fixture by id. Fixtures are built by hand so each channel's id
 * is known and the resolved dictionary can be indexed by it.
 */
using System.Collections.Immutable;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;
using RALBENOR.Data.Palettes;
using Xunit;

namespace RALBENOR.Tests.DataTests;

// An intensity palette captured off two dimmers and played back: what both hold is shared, what
// differs stays with each fixture, and resolving layers the fixture's own value over the shared one.
public class PaletteCaptureTests
{
    private static FixtureRecord Dimmer(string name, out Guid channelId)
    {
        // Returned through out so the test can index the resolved dictionary by this fixture's
        // only channel.
        channelId = Guid.NewGuid();
        return new FixtureRecord
        {
            Id = Guid.NewGuid(),
            Name = name,
            Universe = 1,
            StartChannel = 1,
            ChannelCount = 1,
            Channels = [new ChannelRecord(channelId, 0, new LedChannelMetadata { Name = "Dimmer", Function = ChannelType.Dimmer })],
            Source = FixtureSource.Manual,
        };
    }

    /// <summary>
    /// Wraps one family's values in a palette under a fresh id, defaulting to intensity.
    /// </summary>
    private static PaletteState Palette(PaletteFamilyValues values, AttributeCategory family = AttributeCategory.Intensity) =>
        new() { Id = Guid.NewGuid(), Name = "P", Families = ImmutableDictionary<AttributeCategory, PaletteFamilyValues>.Empty.Add(family, values) };

    private static FixtureRecord Lamp(string name, params ChannelType[] types) => new()
    {
        Id = Guid.NewGuid(),
        Name = name,
        Universe = 1,
        StartChannel = 1,
        ChannelCount = (ushort)types.Length,
        Channels = [.. types.Select((type, offset) => new ChannelRecord(Guid.NewGuid(), (ushort)offset, new LedChannelMetadata { Name = type.ToString(), Function = type }))],
        Source = FixtureSource.Manual,
    };

    [Fact]
    public void CaptureIntensity_SharedWhenEqual_PerFixtureWhenNot_ResolvesBack()
    {
        var a = Dimmer("A", out var ca);
        var b = Dimmer("B", out var cb);
        var all = new Dictionary<Guid, FixtureRecord> { [a.Id] = a, [b.Id] = b };

        // Every channel reads 200, so both fixtures agree and the value is kept once as shared
        // with no per-fixture entries.
        var same = PaletteCapture.Capture([a, b], [AttributeCategory.Intensity], id => 200)[AttributeCategory.Intensity];
        Assert.NotNull(same.Shared);
        Assert.Empty(same.PerFixture);
        Assert.Equal((byte)200, PaletteResolver.Resolve(Palette(same), AttributeCategory.Intensity, b, all, out _)![cb]);

        // A's channel reads 50 and B's 150; they differ, so nothing is shared and each fixture
        // keeps its own entry.
        var apart = PaletteCapture.Capture([a, b], [AttributeCategory.Intensity], id => id == ca ? (byte)50 : (byte)150)[AttributeCategory.Intensity];
        Assert.Null(apart.Shared);
        Assert.Equal(2, apart.PerFixture.Count);
        // A resolves to its own 50, not B's 150.
        Assert.Equal((byte)50, PaletteResolver.Resolve(Palette(apart), AttributeCategory.Intensity, a, all, out _)![ca]);
    }

    [Fact]
    public void ColourPaletteOfOnlyATint_LeavesTheRgbOfAnRgbFixtureAlone()
    {
        var a = Lamp("Tint A", ChannelType.Tint);
        var b = Lamp("Tint B", ChannelType.Tint);
        var rgb = Lamp("RGB tint", ChannelType.Red, ChannelType.Green, ChannelType.Blue, ChannelType.Tint);
        var all = new Dictionary<Guid, FixtureRecord> { [a.Id] = a, [b.Id] = b, [rgb.Id] = rgb };

        // Captured only from tint-only fixtures, so the colour family holds nothing for red, green
        // or blue.
        var tinted = PaletteCapture.Capture([a, b], [AttributeCategory.Colour], id => 100)[AttributeCategory.Colour];
        var sent = PaletteResolver.Resolve(Palette(tinted, AttributeCategory.Colour), AttributeCategory.Colour, rgb, all, out _)!;

        // Only the tint is recalled; red, green and blue are not driven to black.
        Assert.Equal((byte)100, sent[rgb.Channels[3].Id]);
        // Comparing the whole key set proves no channel beyond the tint is in the result.
        Assert.Equal([rgb.Channels[3].Id], sent.Keys);
    }
}
