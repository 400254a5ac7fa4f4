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

    private static PaletteState Palette(PaletteFamilyValues values) =>
        new() { Id = Guid.NewGuid(), Name = "P", Families = ImmutableDictionary<AttributeCategory, PaletteFamilyValues>.Empty.Add(AttributeCategory.Intensity, values) };

    [Fact]
    public void CaptureIntensity_SharedWhenEqual_PerFixtureWhenNot_ResolvesBack()
    {
        var a = Dimmer("A", out var ca);
        var b = Dimmer("B", out var cb);
        var all = new Dictionary<Guid, FixtureRecord> { [a.Id] = a, [b.Id] = b };

        var same = PaletteCapture.Capture([a, b], [AttributeCategory.Intensity], id => 200)[AttributeCategory.Intensity];
        Assert.NotNull(same.Shared);
        Assert.Empty(same.PerFixture);
        Assert.Equal((byte)200, PaletteResolver.Resolve(Palette(same), AttributeCategory.Intensity, b, all, out _)![cb]);

        var apart = PaletteCapture.Capture([a, b], [AttributeCategory.Intensity], id => id == ca ? (byte)50 : (byte)150)[AttributeCategory.Intensity];
        Assert.Null(apart.Shared);
        Assert.Equal(2, apart.PerFixture.Count);
        Assert.Equal((byte)50, PaletteResolver.Resolve(Palette(apart), AttributeCategory.Intensity, a, all, out _)![ca]);
    }
}
