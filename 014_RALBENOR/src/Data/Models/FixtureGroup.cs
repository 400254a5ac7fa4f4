/*
 * Immutable fixture description shaped for XmlSerializer, whose string and array members default
 * to empty values rather than null when not set.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace RALBENOR.Data.Models;

[Serializable]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public sealed record FixtureGroup
{
    public uint Color { get; init; }

    public DmxAddress DmxAddress { get; init; }

    public string DmxAddressTitle { get; init; } = string.Empty;

    /// <summary>
    /// Each fader is serialized as a child element named "n" inside the Faders element.
    /// </summary>
    [XmlArrayItem("n", IsNullable = false)]
    public Fader[] Faders { get; init; } = [];

    public string FixtureName { get; init; } = string.Empty;

    public string FixtureOriginalName { get; init; } = string.Empty;

    public string FixtureSize { get; init; } = string.Empty;

    public Guid Guid { get; init; }

    public int Id { get; init; }

    public Guid DatabaseId { get; init; }

    public bool IsFavourite { get; init; }

    public string Manufacturer { get; init; } = string.Empty;

    public string Mode { get; init; } = string.Empty;

    public Guid LedStripId { get; init; }

    /// <summary>
    /// XmlSerializer finds this method by its ShouldSerialize naming pattern, so an empty
    /// LedStripId is left out of the XML.
    /// </summary>
    public bool ShouldSerializeLedStripId() =>
        LedStripId != Guid.Empty;
}
