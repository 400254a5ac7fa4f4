using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Fixtures.Gdtf;
using RALBENOR.Utils;
using Xunit;

namespace RALBENOR.Tests.Utils;

/// <summary>The store of imported GDTF fixtures and the library that patches from it.</summary>
public class GdtfLibraryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ralbenor-gdtf-lib-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static readonly Guid SpotId = Guid.Parse("11111111-2222-3333-4444-555555555555");

    private static GdtfChannelDefinition Channel(string name, ChannelType type, int slot, bool coarse = false, bool fine = false, int? paired = null) => new()
    {
        Name = name, ChannelType = type, DmxSlotIndex = slot, DefaultValue = 0,
        Is16BitCoarse = coarse, Is16BitFine = fine, PairedSlotIndex = paired, GdtfAttributeName = name,
    };

    private static GdtfFixtureEntry Spot() => new()
    {
        FixtureTypeId = SpotId, Name = "Test Spot", ShortName = "TSpot", Manufacturer = "Acme",
        ImportedAt = new DateTime(2026, 1, 1), GdtfVersion = "1.2",
        Modes =
        [
            new GdtfModeDefinition
            {
                Name = "Standard", ChannelCount = 3,
                Channels = [Channel("Pan", ChannelType.Pan, 0, coarse: true, paired: 1), Channel("Pan fine", ChannelType.Pan, 1, fine: true, paired: 0), Channel("Dimmer", ChannelType.Dimmer, 2)],
            },
        ],
    };

    [Fact]
    public async Task Store_PersistsImportedFixtures_AndTheLibraryResolvesAModeForPatching()
    {
        var path = Path.Combine(_dir, "gdtf-library.emulib");
        var store = new GdtfLibraryStore(path);
        store.AddOrUpdate(Spot());
        await store.PersistAsync();

        var reloaded = new GdtfLibraryStore(path);
        reloaded.Initialize();
        Assert.Equal("Test Spot", Assert.Single(reloaded.Search("acme")).Name);

        var metadata = reloaded.GetMetadataForMode(SpotId, "standard")!;
        Assert.Equal(new int?[] { 1, 2, 3 }, metadata.Select(m => m.AttribId));
        Assert.Equal(2, metadata[0].PairedChannelId);

        var library = new GdtfLibrary(reloaded);
        Assert.True(library.CanResolve(SpotId, "Standard"));
        var entry = library.Resolve(SpotId, "Standard")!;
        Assert.Equal(("Acme", "Test Spot", "Standard"), (entry.Manufacturer, entry.FixtureName, entry.ModeName));
        Assert.Equal(new ushort[] { 0, 1, 2 }, entry.Channels.Select(c => c.Offset));
        Assert.Equal(ChannelType.Dimmer, entry.Channels[2].EnrichedMetadata!.ChannelType);
    }

    [Fact]
    public void Store_UnknownFixtureOrMode_ResolvesNothing_AndAMissingFileIsAnEmptyLibrary()
    {
        var store = new GdtfLibraryStore(Path.Combine(_dir, "absent.emulib"));
        store.Initialize();
        Assert.Empty(store.GetAll());

        store.AddOrUpdate(Spot());
        Assert.Null(store.GetMetadataForMode(SpotId, "Extended"));
        Assert.Null(store.GetMetadataForMode(Guid.NewGuid(), "Standard"));
        var library = new GdtfLibrary(store);
        Assert.False(library.CanResolve(SpotId, "Extended"));
        Assert.Null(library.Resolve(SpotId, "Extended"));
        Assert.True(store.Remove(SpotId));
        Assert.False(store.Contains(SpotId));
    }
}
