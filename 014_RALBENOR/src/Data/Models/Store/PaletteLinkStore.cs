/*
 * Converts the mapping from a fixture and attribute family to a palette id between its in-memory
 * immutable dictionary and flat records whose three values serialize as XML attributes. Families
 * are written as enum names and parsed back through ChannelKinds when resolving.
 */
using System.Collections.Immutable;
using System.Xml.Serialization;
using RALBENOR.Data.Fixtures;
using RALBENOR.Data.Models.State.Palettes;

namespace RALBENOR.Data.Models.Store;

[Serializable]
public sealed class PaletteLinkStore
{
    /// <summary>Captures one fixture/family palette link.</summary>
    public static PaletteLinkStore FromState(PaletteLinkKey key, Guid paletteId)
    {
        return new PaletteLinkStore
        {
            FixtureId = key.FixtureId,
            Family = key.Family.ToString(),
            PaletteId = paletteId,
        };
    }

    /// <summary>Resolves stored palette links into an immutable lookup.</summary>
    public static ImmutableDictionary<PaletteLinkKey, Guid> Resolve(IEnumerable<PaletteLinkStore> stored)
    {
        ImmutableDictionary<PaletteLinkKey, Guid>.Builder links = ImmutableDictionary.CreateBuilder<PaletteLinkKey, Guid>();

        foreach (PaletteLinkStore item in stored)
        {
            // Records whose family text does not parse are dropped. When two records share a
            // fixture and family, the indexer lets the later one overwrite the earlier.
            if (ChannelKinds.TryParsePaletteFamily(item.Family, out AttributeCategory family))
            {
                links[new PaletteLinkKey(item.FixtureId, family)] = item.PaletteId;
            }
        }

        return links.ToImmutable();
    }

    public static PaletteLinkStore[] FromState(ImmutableDictionary<PaletteLinkKey, Guid> links)
    {
        // Sorting by fixture id, then by the family's numeric value, gives a repeatable record
        // order, since a dictionary's enumeration order is not defined.
        return links.OrderBy(static item => item.Key.FixtureId)
            .ThenBy(static item => (int)item.Key.Family)
            .Select(static item => FromState(item.Key, item.Value))
            .ToArray();
    }

    [XmlAttribute]
    public Guid FixtureId { get; set; }

    [XmlAttribute]
    public string Family { get; set; } = string.Empty;

    [XmlAttribute]
    public Guid PaletteId { get; set; }
}
