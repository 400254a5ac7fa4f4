/*
 * Serializable, init-only record for one program: fade-in, selection, order, fader states, virtual
 * dimmer values, canvases, automations, palette links, a group manager and a MIDI trigger, with
 * XML attributes fixing element and attribute names.
 */
using System.Xml.Serialization;
using RALBENOR.Data.Models.Interfaces;
using RALBENOR.Data.Models.Store;

namespace RALBENOR.Data.Models;

[System.Serializable]
public record Program : INamed
{
	/// <summary>
	/// Sets every collection to an empty array and creates a manager, so a new program has no null
	/// members.
	/// </summary>
	public Program()
	{
		GroupManager = new OscillationManager();
		Name = string.Empty;
		States = [];
		VirtualDimmerValues = [];
		Canvases = [];
		Automations = [];
		PaletteLinks = [];
	}

	[XmlAttribute]
	public double FadeIn { get; init; }
	[XmlElement]
	public OscillationManager GroupManager { get; init; }

	[XmlAttribute]
	public bool IsSelected { get; init; }
	[XmlAttribute]
	public string Name { get; init; }
	[XmlAttribute]
	public int Order { get; init; }
	[XmlArrayItem("n", IsNullable = false)]
	public FaderState[] States { get; init; }
	[XmlArray("VirtualDimmers"), XmlArrayItem("V")]
	public VirtualDimmerStore[] VirtualDimmerValues { get; init; }
	public CanvasStore[] Canvases { get; init; }
	public AutomationMappingStore[] Automations { get; init; }
	[XmlArray("PaletteLinks"), XmlArrayItem("Link")]
	public PaletteLinkStore[] PaletteLinks { get; init; }
	/// <summary>
	/// XmlSerializer calls this by name convention; an empty PaletteLinks array leaves the element
	/// out of the XML.
	/// </summary>
	public bool ShouldSerializePaletteLinks() => PaletteLinks.Length != 0;
	[XmlAttribute]
	public MidiEventType MidiEventType { get; init; }
	[XmlAttribute]
	public byte MidiEventChannel { get; init; }
	[XmlAttribute]
	public byte MidiEventId { get; init; }
}
