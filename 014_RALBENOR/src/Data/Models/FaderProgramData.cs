/*
 * Holds the user-adjustable settings of one fader as an immutable record that XmlSerializer writes
 * mostly as attributes: value, lock and inversion flags, MIDI binding, sound response and VST id.
 * FromFaderState builds it from a FaderState, and FaderState.Assemble reads it back as overrides.
 */
using System.Xml.Serialization;

namespace RALBENOR.Data.Models;

[Serializable]
public sealed record FaderProgramData
{
    [XmlAttribute]
    public double Value { get; init; }

    /// <summary>
    /// Written as an element rather than an attribute because it may be null; IsNullable makes a
    /// null value appear as an explicit nil element.
    /// </summary>
    [XmlElement(IsNullable = true)]
    public double? ShadowValue { get; init; }

    [XmlAttribute]
    public bool IsLocked { get; init; }

    [XmlAttribute]
    public bool Inverted { get; init; }

    [XmlAttribute]
    public MidiEventType MidiEventType { get; init; }

    [XmlAttribute]
    public byte MidiEventChannel { get; init; }

    [XmlAttribute]
    public byte MidiEventId { get; init; }

    [XmlAttribute]
    public int SoundLevel { get; init; }

    [XmlAttribute]
    public int SoundAttack { get; init; }

    [XmlAttribute]
    public int SoundRelease { get; init; }

    [XmlAttribute]
    public int SoundBandIndex { get; init; }

    [XmlAttribute]
    public ushort VstId { get; init; }

    /// <summary>
    /// Copies only the program settings; identity, DMX address, value range and bounds are left
    /// out.
    /// </summary>
    public static FaderProgramData FromFaderState(FaderState state)
    {
        return new()
        {
            Value = state.Value,
            ShadowValue = state.ShadowValue,
            IsLocked = state.IsLocked,
            Inverted = state.Inverted,
            MidiEventType = state.MidiEventType,
            MidiEventChannel = state.MidiEventChannel,
            MidiEventId = state.MidiEventId,
            SoundLevel = state.SoundLevel,
            SoundAttack = state.SoundAttack,
            SoundRelease = state.SoundRelease,
            SoundBandIndex = state.SoundBandIndex,
            VstId = state.VstId
        };
    }
}
