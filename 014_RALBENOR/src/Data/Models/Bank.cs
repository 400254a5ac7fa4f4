
/*
 * Bank of programs, mapped to XML by XmlSerializer with its scalar settings written as attributes.
 */
namespace RALBENOR.Data.Models;

[Serializable]
public record Bank
{
	[System.Xml.Serialization.XmlAttribute]
	public int Autorun { get; init; }

	[System.Xml.Serialization.XmlAttribute]
	public bool Looped { get; init; }

	[System.Xml.Serialization.XmlAttribute]
	public string? Name { get; init; }

	[System.Xml.Serialization.XmlAttribute]
	public int Order { get; init; }

	[System.Xml.Serialization.XmlAttribute]
	public string? Patching { get; init; }

	/// <summary>
	/// Each program is written as an "n" element inside the Programs element.
	/// </summary>
	[System.Xml.Serialization.XmlArrayItem("n", IsNullable = false)]
	public Program[] Programs { get; init; } = Array.Empty<Program>();

	[System.Xml.Serialization.XmlAttribute]
	public double Tempo { get; init; } = 120d;

	/// <summary>
	/// XmlSerializer calls this to decide whether to write Tempo, so Tempo is never written. On
	/// reading, it is still taken from the XML when present, and otherwise it stays at 120.
	/// </summary>
	public bool ShouldSerializeTempo() => false;
}
