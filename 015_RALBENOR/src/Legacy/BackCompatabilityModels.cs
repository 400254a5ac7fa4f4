/*
 * Maps a legacy XML document onto objects for XmlSerializer. DmxUniverse is the root element, in
 * no namespace. It holds fixture and MIDI parameter arrays and an FswHandler element whose ten
 * settings are byte attributes. CmPresetBankPreset is a separate element type with a byte name and
 * a double crossfade. Every class is a field-backed property bag with no logic, so reading
 * behaviour comes only from the serialization attributes. Arrays become wrapper elements with
 * named items, and attribute-marked properties map to XML attributes. Values that do not parse as
 * the declared type make deserialization fail rather than being coerced.
 */
using System.Xml.Serialization;

namespace RALBENOR.Legacy;

[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
[System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
public class DmxUniverse
{

    /// <summary>
    /// Declared as object, so this element has no typed model here; the same holds for
    /// dmxZonesField.
    /// </summary>
    private object dmxPatchesField;

    private DmxUniverseDmxFixture[] dmxFixturesField;

    private object dmxZonesField;

    private DmxUniverseParam[] midiAssignmentsField;

    private DmxUniverseFswHandler fswHandlerField;

    public object DmxPatches
    {
        get
        {
            return this.dmxPatchesField;
        }
        set
        {
            this.dmxPatchesField = value;
        }
    }

    /// <summary>
    /// Serialized as a DmxFixtures wrapper element with one DmxFixture child per entry. IsNullable
    /// = false means null entries are not written as xsi:nil items.
    /// </summary>
    [System.Xml.Serialization.XmlArrayItemAttribute("DmxFixture", IsNullable = false)]
    public DmxUniverseDmxFixture[] DmxFixtures
    {
        get
        {
            return this.dmxFixturesField;
        }
        set
        {
            this.dmxFixturesField = value;
        }
    }

    public object DmxZones
    {
        get
        {
            return this.dmxZonesField;
        }
        set
        {
            this.dmxZonesField = value;
        }
    }

    /// <summary>
    /// Same wrapper pattern, but each item element is named Param, e.g.
    /// &lt;MidiAssignments&gt;&lt;Param .../&gt;&lt;/MidiAssignments&gt;.
    /// </summary>
    [System.Xml.Serialization.XmlArrayItemAttribute("Param", IsNullable = false)]
    public DmxUniverseParam[] MidiAssignments
    {
        get
        {
            return this.midiAssignmentsField;
        }
        set
        {
            this.midiAssignmentsField = value;
        }
    }

    public DmxUniverseFswHandler FswHandler
    {
        get
        {
            return this.fswHandlerField;
        }
        set
        {
            this.fswHandlerField = value;
        }
    }
}

/// <summary>
/// AnonymousType = true keeps this type out of the schema as a named type; it only describes the
/// content of the FswHandler element.
/// </summary>
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public class DmxUniverseFswHandler
{

    private byte dctField;

    private byte chtField;

    private byte scaField;

    private byte scbField;

    private byte dcaField;

    private byte dcbField;

    private byte cnhaField;

    private byte cnhbField;

    private byte taField;

    private byte tbField;

    /// <summary>
    /// Each property here is an XML attribute parsed as a byte, so values must be integers 0 to
    /// 255. For example, "300" or "-1" makes deserialization fail, while a missing attribute leaves
    /// the field at 0.
    /// </summary>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public byte dct
    {
        get
        {
            return this.dctField;
        }
        set
        {
            this.dctField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public byte cht
    {
        get
        {
            return this.chtField;
        }
        set
        {
            this.chtField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public byte sca
    {
        get
        {
            return this.scaField;
        }
        set
        {
            this.scaField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public byte scb
    {
        get
        {
            return this.scbField;
        }
        set
        {
            this.scbField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public byte dca
    {
        get
        {
            return this.dcaField;
        }
        set
        {
            this.dcaField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public byte dcb
    {
        get
        {
            return this.dcbField;
        }
        set
        {
            this.dcbField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public byte cnha
    {
        get
        {
            return this.cnhaField;
        }
        set
        {
            this.cnhaField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public byte cnhb
    {
        get
        {
            return this.cnhbField;
        }
        set
        {
            this.cnhbField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public byte ta
    {
        get
        {
            return this.taField;
        }
        set
        {
            this.taField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public byte tb
    {
        get
        {
            return this.tbField;
        }
        set
        {
            this.tbField = value;
        }
    }
}

[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public class CmPresetBankPreset
{

    private byte nameField;

    private double crossfadeField;

    /// <summary>
    /// name is a byte, not a string, so the attribute must hold a number in 0..255, e.g. name="3".
    /// crossfade parses as a double such as "0.5".
    /// </summary>
    [System.Xml.Serialization.XmlAttributeAttribute()]
    public byte name
    {
        get
        {
            return this.nameField;
        }
        set
        {
            this.nameField = value;
        }
    }

    [System.Xml.Serialization.XmlAttributeAttribute()]
    public double crossfade
    {
        get
        {
            return this.crossfadeField;
        }
        set
        {
            this.crossfadeField = value;
        }
    }
}
