/*
 * Describes one DMX slider for XML, writing Name as an attribute, Type as a child element and each
 * Mappings entry as an element named n.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace RALBENOR.Data.Fixtures;

[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
[Serializable]
[DesignerCategory("code")]
public sealed record DmxSliderSettings
{
    [XmlAttribute]
    public string Name { get; init; }

    public string Type { get; init; }

    [XmlArrayItem("n", IsNullable = false)]
    public List<DmxValueMapping> Mappings { get; init; }

    public DmxSliderSettings()
    {
        // Starts Mappings as an empty list rather than null.
        Mappings = new List<DmxValueMapping>();
    }
}
