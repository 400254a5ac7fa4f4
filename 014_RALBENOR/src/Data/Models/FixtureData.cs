/*
 * Patched fixture entry for XmlSerializer. Identity, mode, name and size are written as
 * attributes, and the DMX address and favourite flag as child elements.
 */
using CommunityToolkit.Diagnostics;
using RALBENOR.Audio;
using RALBENOR.Data.Fixtures.Gdtf;
using Serilog;
using System;

namespace RALBENOR.Data.Models;

[Serializable]
public class FixtureData
{
	[System.Xml.Serialization.XmlAttribute]
	public Guid Guid { get; set; }

	[System.Xml.Serialization.XmlAttribute]
	public int Id { get; set; }

	[System.Xml.Serialization.XmlAttribute]
	public string? Mode { get; set; }

	[System.Xml.Serialization.XmlAttribute]
	public string? FixtureName { get; set; }

	[System.Xml.Serialization.XmlAttribute]
	public string? DmxAddressTitle { get; set; }

	[System.Xml.Serialization.XmlAttribute]
	public string? FixtureSize { get; set; }

	/// <summary>
	/// A null address is left out of the output.
	/// </summary>
	[System.Xml.Serialization.XmlElement]
	public DmxAddress? DmxAddress { get; set; }

	/// <summary>
	/// Written as an element, not an attribute, and false when absent.
	/// </summary>
	[System.Xml.Serialization.XmlElement]
	public bool IsFavourite { get; set; } = false;
}
