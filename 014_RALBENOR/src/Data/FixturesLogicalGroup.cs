/*
 * Serializable, named group of fixture IDs. The Guid array and the Id travel in XML as text
 * attributes through FixturesText and IdString, so the typed properties are ignored by the
 * serializer.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace RALBENOR.Data;

public sealed record FixturesLogicalGroup
{
    public FixturesLogicalGroup()
    {
        Fixtures = [];
        Id = Guid.Empty;
        Name = string.Empty;
        GroupColor = string.Empty;
    }

    [XmlIgnore]
    public Guid[] Fixtures { get; init; }

    [XmlAttribute("Fixtures")]
    public string FixturesText
    {
        get => string.Join(" ", Fixtures);
        // Splits on any whitespace. An invalid GUID makes Guid.Parse throw, unlike IdString, which
        // falls back to Guid.Empty.
        init => Fixtures = (value ?? string.Empty)
                      .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                      .Select(Guid.Parse)
                      .ToArray();
    }

    [XmlAttribute("Id")]
    public string IdString
    {
        get => Id.ToString();
        init => Id = Guid.TryParse(value, out var guid) ? guid : Guid.Empty;
    }

    [XmlIgnore]
    public Guid Id { get; set; }

    [XmlAttribute]
    public bool IsSelected { get; init; }

    [XmlAttribute]
    public string Name { get; init; }

    [XmlAttribute]
    public string GroupColor { get; init; }

    [XmlAttribute]
    public bool OrderPicked { get; init; }
}
