using RALBENOR.Data.Enums;
using RALBENOR.Data.Fixtures;
using System.ComponentModel;
using System.Xml.Serialization;

namespace RALBENOR.Data.Models;

/// <summary> A single fader on the desk: its destinations, mapping, and current state. </summary>
[Serializable]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public sealed record Fader
{
    /// <summary> Gets or inits which desk band this fader belongs to. </summary>
    [XmlAttribute]
    public int BandIndex { get; init; }

    /// <summary> Gets or inits the DMX address this fader drives. </summary>
    [XmlAttribute]
    public int DmxAddress { get; init; }

    /// <summary> Gets or inits the stable identifier of this fader. </summary>
    [XmlAttribute]
    public Guid Id { get; init; }

    /// <summary> Gets or inits whether the fader is inverted. </summary>
    [XmlAttribute]
    public bool Inverted { get; init; }

    /// <summary> Gets or inits whether the fader is locked against accidental changes. </summary>
    [XmlAttribute]
    public bool IsLocked { get; init; }

    /// <summary> Gets or inits the name of the mapping that drives this fader. </summary>
    [XmlAttribute]
    public string MappingName { get; init; } = string.Empty;

    /// <summary> Gets or inits the maximum value the fader can reach. </summary>
    [XmlAttribute]
    public double Maximum { get; init; } = 0;

    /// <summary> Gets or inits the MIDI channel of the bound MIDI event. </summary>
    public byte MidiEventChannel { get; init; } = 0;

    /// <summary> Gets or inits the MIDI event number of the bound MIDI event. </summary>
    public byte MidiEventId { get; init; } = 0;

    /// <summary> Gets or inits the kind of MIDI event bound to this fader. </summary>
    public MidiEventType MidiEventType { get; init; } = MidiEventType.None;

    /// <summary> Gets or inits the minimum value the fader can reach. </summary>
    [XmlAttribute]
    public double Minimum { get; init; } = 0;

    /// <summary> Gets or inits the DMX channel settings of this fader. </summary>
    [XmlElement]
    public DmxChannelConfig Settings { get; init; } = new();

    /// <summary> Gets or inits the audio-reactive attack time of this fader. </summary>
    [XmlAttribute]
    public int SoundAttack { get; init; } = 0;

    /// <summary> Gets or inits the audio-reactive level of this fader. </summary>
    [XmlAttribute]
    public int SoundLevel { get; init; } = 0;

    /// <summary> Gets or inits the audio-reactive release time of this fader. </summary>
    [XmlAttribute]
    public int SoundRelease { get; init; } = 0;

    /// <summary> Gets or inits the current value the user has set on this fader. </summary>
    [XmlAttribute]
    public double UserValue { get; init; }

    /// <summary> Gets or inits the resulting value currently applied to the fader. </summary>
    [XmlAttribute]
    public double Value { get; init; } = 0.0;

    /// <summary> Gets or inits the VST identifier bound to this fader. </summary>
    [XmlAttribute]
    public ushort VstId { get; init; } = 0;

    /// <summary> Gets or inits the shadow value of this fader, or <c>null</c> when not shadowed. </summary>
    [XmlElement(IsNullable = true)]
    public double? ShadowValue { get; init; }
}
