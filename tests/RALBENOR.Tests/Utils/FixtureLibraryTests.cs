/*
 * Checks the fixture library end to end: a generic SQLite fixture database created on disk and
 * browsed through EF Core, the packing of database version text into an integer user version, and
 * GDTF archives built in memory as zip files, then parsed, converted into a library store and
 * resolved for patching. Every test writes only under its own temporary directory, which Dispose
 * deletes. The class runs in the CPU-heavy collection, so it never shares time with other
 * collections' tests.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.EntityFrameworkCore;
using RALBENOR.Fixtures.DBNew;
using RALBENOR.GDTF;
using RALBENOR.Data.Fixtures;
using RALBENOR.GDTF.Conversion;
using RALBENOR.GDTF.Enums;
using RALBENOR.Utils;
using Xunit;

namespace RALBENOR.Tests.Utils;

/// <summary>Browsing the fixture library database and importing GDTF files.</summary>
[Collection(CpuHeavyCollection.Name)]
public class FixtureLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh directory and no files
    /// leak between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ralbenor-fixtures-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open after the context is disposed;
        // clearing the pools first lets the recursive delete remove it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void GenericDatabase_BrowsesManufacturersFixturesModesAndChannels_AndSearchesByName()
    {
        var file = Path.Combine(_dir, "emudb");
        // True here because no file exists yet at this path and the call creates it; the next test
        // covers the false case.
        Assert.True(GenericFixtureDatabase.EnsureCreated(file));

        using var context = new FixtureContextLite(_dir, file);
        var manufacturer = Assert.Single(context.FixtureManufactures.ToList());
        Assert.Equal("Generic", manufacturer.ShortName);

        var fixtures = context.Fixtures.Where(f => f.ManufacturerId == manufacturer.Id).OrderBy(f => f.Id).ToList();
        Assert.Contains(fixtures, f => f.Name == "Dimmer");

        // The pattern matches any name containing "rgb led" (SQLite LIKE ignores ASCII case).
        // Single requires exactly one such fixture. The Include chain loads modes, their channels
        // and each channel's type in the same query, which the assertions below read.
        var par = context.Fixtures.Where(f => EF.Functions.Like(f.Name!, "%rgb led%"))
            .Include(f => f.DmxModes).ThenInclude(m => m.Channels).ThenInclude(c => c.Type)
            .Single();
        Assert.Equal(new[] { "3 Channel", "4 Channel" }, par.DmxModes.Select(m => m.Name).OrderBy(n => n));
        var mode = par.DmxModes.Single(m => m.Name == "3 Channel");
        // Sorting by AttribId fixes the order the channels are compared in, since the loaded
        // collection has no guaranteed order.
        Assert.Equal(new[] { "Red", "Green", "Blue" }, mode.Channels.OrderBy(c => c.AttribId).Select(c => c.Name));
        Assert.All(mode.Channels, c => Assert.Equal("RGB", c.Type!.Name));

        var shutter = context.Channels.Include(c => c.Presets).Single(c => c.Name == "Shutter");
        // Presets are sorted by their Min value before their names are compared.
        Assert.Equal(new[] { "Closed", "Open", "Strobe" }, shutter.Presets.OrderBy(p => p.Min).Select(p => p.Name));
    }

    [Fact]
    public void GenericDatabase_LeavesAnExistingDatabaseAlone()
    {
        var file = Path.Combine(_dir, "emudb");
        File.WriteAllText(file, "installed library");

        // Any existing file counts as installed, even one that is not a database: the call returns
        // false and leaves the content byte for byte.
        Assert.False(GenericFixtureDatabase.EnsureCreated(file));
        Assert.Equal("installed library", File.ReadAllText(file));
    }

    /// <summary>
    /// Each case gives the text, its packed integer and the text read back from it: "01.02.03"
    /// packs to 10203 and reads back as "10.20.3", while "12.34" packs to 1234 and reads back
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData("01.02.03", 10203, "10.20.3")]
    [InlineData("12.34", 1234, "12.34")]
    public void DatabaseVersion_RoundTripsThroughUserVersion(string text, int userVersion, string back)
    {
        Assert.Equal(userVersion, FixtureContext.ConvertToDbUserVersion(text));
        Assert.Equal(back, FixtureContext.ConvertFromDbUserVersion(userVersion));
    }

    /// <summary>
    /// A null description leaves description.xml out of the archive, which the rejection test
    /// relies on. The thumbnail entry is always added.
    /// </summary>
    private static byte[] MakeGdtf(string? description)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed. The archive must be
        // disposed before ToArray so that its central directory is written into the stream.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            if (description != null)
            {
                using var w = new StreamWriter(zip.CreateEntry("description.xml").Open(), Encoding.UTF8);
                w.Write(description);
            }
            using var t = zip.CreateEntry("thumbnail.png").Open();
            t.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        }
        return ms.ToArray();
    }

    /// <summary>
    /// The single mode "Standard" has Pan on offsets 1 and 2 and Dimmer on offset 3, so it spans
    /// three channels. It also has one relation of type Override.
    /// </summary>
    private const string Description = """
        <?xml version="1.0" encoding="UTF-8"?>
        <GDTF DataVersion="1.2">
          <FixtureType Name="Test Spot" ShortName="TSpot" LongName="Test Spot 1" Manufacturer="Acme"
                       FixtureTypeID="11111111-2222-3333-4444-555555555555" Thumbnail="thumbnail">
            <AttributeDefinitions>
              <Attributes>
                <Attribute Name="Dimmer" Pretty="Dim" PhysicalUnit="LuminousIntensity" />
                <Attribute Name="Pan" Pretty="P" PhysicalUnit="Angle" />
              </Attributes>
            </AttributeDefinitions>
            <DMXModes>
              <DMXMode Name="Standard" Geometry="Body">
                <DMXChannels>
                  <DMXChannel Offset="1,2" Geometry="Yoke">
                    <LogicalChannel Attribute="Pan" Snap="Yes" Master="Grand">
                      <ChannelFunction Name="Pan" Attribute="Pan" DMXFrom="0/2" PhysicalFrom="-270" PhysicalTo="270" />
                    </LogicalChannel>
                  </DMXChannel>
                  <DMXChannel Offset="3" Geometry="Head">
                    <LogicalChannel Attribute="Dimmer">
                      <ChannelFunction Name="Dimmer" Attribute="Dimmer" DMXFrom="0/1" />
                    </LogicalChannel>
                  </DMXChannel>
                </DMXChannels>
                <Relations>
                  <Relation Name="Virtual" Master="Dimmer" Follower="Pan" Type="Override" />
                </Relations>
              </DMXMode>
            </DMXModes>
          </FixtureType>
        </GDTF>
        """;

    [Fact]
    public void GdtfImport_ReadsFixtureModesChannelsAndResources()
    {
        var path = Path.Combine(_dir, "test.gdtf");
        File.WriteAllBytes(path, MakeGdtf(Description));

        using var gdtf = GdtfFile.Load(path);
        var ft = gdtf.FixtureType;
        // The expected full name is the Manufacturer attribute followed by the fixture Name.
        Assert.Equal("Acme Test Spot", ft.FullName);
        var mode = ft.GetMode("Standard")!;
        Assert.Equal(3, mode.ChannelCount);
        var pan = mode.GetChannelByOffset(1)!;
        Assert.Equal(new[] { 1, 2 }, pan.Offset);
        Assert.Equal(SnapMode.Yes, pan.LogicalChannels[0].Snap);
        Assert.Equal(MasterMode.Grand, pan.LogicalChannels[0].Master);
        Assert.Equal(RelationType.Override, Assert.Single(mode.Relations).Type);
        Assert.Equal(PhysicalUnit.Angle, ft.GetAttribute("Pan")!.PhysicalUnit);
        Assert.NotNull(gdtf.GetThumbnail());
    }

    [Fact]
    public void GdtfImport_ConvertsIntoALibraryFixtureThatResolvesForPatching()
    {
        var path = Path.Combine(_dir, "test.gdtf");
        File.WriteAllBytes(path, MakeGdtf(Description));
        var store = new GdtfLibraryStore(Path.Combine(_dir, "gdtf-library.emulib"));

        using (var gdtf = GdtfFile.Load(path))
            store.AddOrUpdate(GdtfToRalbenorConverter.Convert(gdtf));

        var fixture = Assert.Single(store.Search("Test Spot"));
        Assert.Equal(Guid.Parse("11111111-2222-3333-4444-555555555555"), fixture.FixtureTypeId);
        var mode = Assert.Single(fixture.Modes);
        Assert.Equal(3, mode.ChannelCount);
        Assert.Contains(mode.Channels, c => c.ChannelType == ChannelType.Dimmer);

        var entry = new GdtfLibrary(store).Resolve(fixture.FixtureTypeId, "Standard")!;
        Assert.Equal("Acme", entry.Manufacturer);
        Assert.Equal(mode.Channels.Count, entry.Channels.Length);
    }

    [Fact]
    public void GdtfImport_ReadsAFourByteValueAtTheTopOfItsRange()
    {
        // The Dimmer function's DMXFrom becomes 4294967295 at 4-byte resolution, the largest
        // 32-bit value, which must scale down to 255 in 8 bits.
        using var gdtf = GdtfFile.Load(MakeGdtf(Description.Replace("DMXFrom=\"0/1\"", "DMXFrom=\"4294967295/4\"")));

        var from = gdtf.FixtureType.GetMode("Standard")!.GetChannelByOffset(3)!.LogicalChannels[0].ChannelFunctions[0].DmxFrom;
        Assert.Equal((4, 255), (from.Resolution, from.To8Bit));
    }

    [Fact]
    public void GdtfImport_RejectsArchivesWithoutOrWithBrokenDescription()
    {
        // An archive with no description, a wrong root element, and a GDTF root with no
        // DataVersion and an empty FixtureType all fail as parse errors. A missing path raises
        // FileNotFoundException instead.
        Assert.Throws<GdtfParseException>(() => GdtfFile.Load(MakeGdtf(null)));
        Assert.Throws<GdtfParseException>(() => GdtfFile.Load(MakeGdtf("<NotGdtf DataVersion=\"1.2\"/>")));
        Assert.Throws<GdtfParseException>(() => GdtfFile.Load(MakeGdtf("<GDTF><FixtureType/></GDTF>")));
        Assert.Throws<FileNotFoundException>(() => GdtfFile.Load(Path.Combine(_dir, "missing.gdtf")));
    }
}
