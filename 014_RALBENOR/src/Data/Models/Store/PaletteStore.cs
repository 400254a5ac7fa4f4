/*
 * Maps palette state to an XML-serializable tree and back. A store holds palette entries; each
 * entry holds per-family value sets; each family holds an optional shared value, an optional spot
 * position and per-fixture values; and each value is a set of channel levels plus an optional
 * colour. FromState methods flatten immutable dictionaries into lists sorted by key, so output
 * order is repeatable. ToState methods rebuild the dictionaries, dropping records whose enum text
 * does not parse and keeping only the first record for a repeated key.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Xml.Serialization;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Data.Models.Store;

[Serializable]
[XmlRoot("PaletteStore")]
public sealed class PaletteStore
{
    /// <summary>Collects palettes into a store snapshot.</summary>
    public static PaletteStore FromState(IEnumerable<PaletteState> palettes)
    {
        // Saving refuses a null sequence with ArgumentNullException, whereas Resolve accepts a
        // null store.
        ArgumentNullException.ThrowIfNull(palettes);

        return new PaletteStore
        {
            Palettes = palettes.Select(PaletteEntryStore.FromState).ToList(),
        };
    }

    /// <summary>Turns stored palette entries back into palette states.</summary>
    public static IReadOnlyList<PaletteState> Resolve(PaletteStore? stored)
    {
        // A null store resolves to an empty list rather than throwing.
        return stored is null
            ? new List<PaletteState>()
            : stored.Palettes.Select(static entry => entry.ToState()).ToList();
    }

    /// <summary>
    /// Writes a Palettes wrapper element with one Palette child per entry, unlike the family and
    /// fixture lists, which appear as repeated elements with no wrapper.
    /// </summary>
    [XmlArray("Palettes")]
    [XmlArrayItem("Palette")]
    public List<PaletteEntryStore> Palettes { get; set; } = [];
}

[Serializable]
public sealed class PaletteEntryStore
{
    [XmlAttribute]
    public Guid Id { get; set; }

    [XmlAttribute]
    public string Name { get; set; } = string.Empty;

    [XmlAttribute]
    public int Position { get; set; }

    [XmlElement("Family")]
    public List<PaletteFamilyStore> Families { get; set; } = [];

    public static PaletteEntryStore FromState(PaletteState state)
    {
        // Families are written in ascending numeric order of their category, so the same palette
        // always serializes in the same order.
        return new PaletteEntryStore
        {
            Id = state.Id,
            Name = state.Name,
            Position = state.Position,
            Families = state.Families
                .OrderBy(static family => (int)family.Key)
                .Select(family => PaletteFamilyStore.FromState(family.Key, family.Value))
                .ToList(),
        };
    }

    public PaletteState ToState()
    {
        ImmutableDictionary<AttributeCategory, PaletteFamilyValues>.Builder families = ImmutableDictionary.CreateBuilder<AttributeCategory, PaletteFamilyValues>();

        foreach (PaletteFamilyStore family in Families)
        {
            // Checking ContainsKey before Add keeps the first family stored for a category and
            // skips later duplicates, where Add alone would throw. Category text that ChannelKinds
            // cannot parse is skipped.
            if (ChannelKinds.TryParsePaletteFamily(family.Category, out AttributeCategory category)
                && !families.ContainsKey(category))
            {
                families.Add(category, family.ToState());
            }
        }

        return new PaletteState
        {
            Id = Id,
            Name = Name,
            Position = Position,
            Families = families.ToImmutable(),
        };
    }
}

[Serializable]
public sealed class PaletteFamilyStore
{
    [XmlAttribute]
    public string Category { get; set; } = string.Empty;

    [XmlElement("Shared")]
    public PaletteValueStore? Shared { get; set; }

    [XmlElement("Spot")]
    public PaletteSpotStore? Spot { get; set; }

    [XmlElement("Fixture")]
    public List<PaletteFixtureValueStore> Fixtures { get; set; } = [];

    public static PaletteFamilyStore FromState(AttributeCategory category, PaletteFamilyValues values)
    {
        // A null Shared or Spot stays null in the store, so its element is left out of the XML.
        // The spot's three coordinates are copied into plain attributes.
        PaletteFamilyStore store = new()
        {
            Category = category.ToString(),
            Shared = values.Shared is { } shared ? PaletteValueStore.FromState(shared) : null,
            Spot = values.Spot is { } spot ? new PaletteSpotStore { X = spot.X, Y = spot.Y, Z = spot.Z } : null,
        };

        // Per-fixture values are written in ascending Guid order, so the layout is repeatable.
        foreach (KeyValuePair<Guid, PaletteValue> item in values.PerFixture.OrderBy(static item => item.Key))
        {
            store.Fixtures.Add(new PaletteFixtureValueStore
            {
                FixtureId = item.Key,
                Value = PaletteValueStore.FromState(item.Value),
            });
        }

        return store;
    }

    public PaletteFamilyValues ToState()
    {
        ImmutableDictionary<Guid, PaletteValue>.Builder perFixture = ImmutableDictionary.CreateBuilder<Guid, PaletteValue>();

        foreach (PaletteFixtureValueStore fixture in Fixtures)
        {
            // When a fixture id is listed twice, the first value wins and later ones are ignored,
            // rather than Add throwing.
            if (!perFixture.ContainsKey(fixture.FixtureId))
            {
                perFixture.Add(fixture.FixtureId, fixture.Value.ToState());
            }
        }

        return new PaletteFamilyValues
        {
            Shared = Shared?.ToState(),
            Spot = Spot is { } spot ? new(spot.X, spot.Y, spot.Z) : null,
            PerFixture = perFixture.ToImmutable(),
        };
    }
}

[Serializable]
public sealed class PaletteSpotStore
{
    [XmlAttribute]
    public float X { get; set; }

    [XmlAttribute]
    public float Y { get; set; }

    [XmlAttribute]
    public float Z { get; set; }
}

[Serializable]
public sealed class PaletteFixtureValueStore
{
    /// <summary>
    /// The fixture id is written as an attribute named Id.
    /// </summary>
    [XmlAttribute("Id")]
    public Guid FixtureId { get; set; }

    [XmlElement("Value")]
    public PaletteValueStore Value { get; set; } = new();
}

[Serializable]
public sealed class PaletteValueStore
{
    [XmlElement("Channel")]
    public List<PaletteChannelStore> Channels { get; set; } = [];

    [XmlElement("Colour")]
    public PaletteColourStore? Colour { get; set; }

    public static PaletteValueStore FromState(PaletteValue value)
    {
        // Channels are sorted by the numeric value of their type, then by occurrence. For example,
        // occurrences 2 and 0 of one type are written as 0, then 2.
        return new PaletteValueStore
        {
            Channels = value.Channels
                .OrderBy(static item => (int)item.Key.Type)
                .ThenBy(static item => item.Key.Occurrence)
                .Select(static item => new PaletteChannelStore
                {
                    Type = item.Key.Type.ToString(),
                    Occurrence = item.Key.Occurrence,
                    Level = item.Value,
                })
                .ToList(),
            Colour = value.Colour is { } colour ? new PaletteColourStore { R = colour.R, G = colour.G, B = colour.B } : null,
        };
    }

    public PaletteValue ToState()
    {
        ImmutableDictionary<PaletteChannel, double>.Builder channels = ImmutableDictionary.CreateBuilder<PaletteChannel, double>();

        foreach (PaletteChannelStore channel in Channels)
        {
            // A channel is kept only if three conditions hold. First, its type text parses as a
            // ChannelType; this overload is case-sensitive and also accepts numeric text. Second,
            // its occurrence is not negative. Third, its type and occurrence pair is not already
            // present. For example, two records for the same pair with levels 0.4 and 0.9 load as
            // 0.4.
            if (Enum.TryParse(channel.Type, out ChannelType type)
                && channel.Occurrence >= 0
                && !channels.ContainsKey(new PaletteChannel(type, channel.Occurrence)))
            {
                channels.Add(new PaletteChannel(type, channel.Occurrence), channel.Level);
            }
        }

        return new PaletteValue
        {
            Channels = channels.ToImmutable(),
            Colour = Colour is { } colour ? new RgbIntent(colour.R, colour.G, colour.B) : null,
        };
    }
}

[Serializable]
public sealed class PaletteChannelStore
{
    [XmlAttribute]
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// With DefaultValue(0), XmlSerializer omits the attribute when Occurrence is 0, and a missing
    /// attribute reads back as 0.
    /// </summary>
    [XmlAttribute]
    [DefaultValue(0)]
    public int Occurrence { get; set; }

    [XmlAttribute]
    public double Level { get; set; }
}

[Serializable]
public sealed class PaletteColourStore
{
    [XmlAttribute]
    public double R { get; set; }

    [XmlAttribute]
    public double G { get; set; }

    [XmlAttribute]
    public double B { get; set; }
}
