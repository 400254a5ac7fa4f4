/*
 * Describes the XML shape of saved dock layouts. A versioned DockLayouts root holds Page elements.
 * Each page has left, right and bottom zones, and each zone has a size and an ordered panel list.
 * A page also keeps a ClosedPanels list. XmlSerializer attributes alone drive the mapping.
 */
using System.Xml.Serialization;

namespace RALBENOR.Data.Models.Store.DockLayout;

[Serializable]
[XmlRoot("DockLayouts")]
public sealed class DockLayoutRoot
{
    [XmlAttribute("version")]
    public int Version { get; set; } = 1;

    [XmlElement("Page")]
    public List<DockPageLayout> Pages { get; set; } = [];
}

[Serializable]
public sealed class DockPageLayout
{
    [XmlAttribute("id")]
    public string PageId { get; set; } = string.Empty;
    [XmlElement("LeftZone")]
    public DockZoneState LeftZone { get; set; } = new();
    [XmlElement("RightZone")]
    public DockZoneState RightZone { get; set; } = new();
    [XmlElement("BottomZone")]
    public DockZoneState BottomZone { get; set; } = new();
    [XmlArray("ClosedPanels")]
    [XmlArrayItem("Panel")]
    public List<DockPanelState> ClosedPanels { get; set; } = [];
}

[Serializable]
public sealed class DockZoneState
{
    /// <summary>
    /// A zone read without a size attribute keeps the 250 set by this initializer.
    /// </summary>
    [XmlAttribute("size")]
    public double Size { get; set; } = 250d;
    [XmlElement("Panel")]
    public List<DockPanelState> Panels { get; set; } = [];
}

[Serializable]
public sealed class DockPanelState
{
    [XmlAttribute("id")]
    public string PanelId { get; set; } = string.Empty;
    /// <summary>
    /// It has no XML attribute, so XmlSerializer writes it as a Collapsed child element rather than
    /// as an attribute.
    /// </summary>
    public bool Collapsed { get; set; }

    /// <summary>
    /// Where the panel sat before it was closed. Not written to the file.
    /// </summary>
    [XmlIgnore] public DockZonePosition? ClosedFromZone { get; set; }
    /// <summary>
    /// Like ClosedFromZone, this and ClosedAbovePanelId are null after a layout is loaded.
    /// </summary>
    [XmlIgnore] public int? ClosedFromIndex { get; set; }
    [XmlIgnore] public string? ClosedAbovePanelId { get; set; }
}
