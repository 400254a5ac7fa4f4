/*
 * Describes one fader's full state as an immutable record serialized to XML: identity, DMX
 * address, owning fixture, value range, output bounds and the program settings that
 * FaderProgramData also carries. It is built in two ways. FromFader snapshots a live Fader.
 * Assemble combines a fixture record, a channel record and saved program overrides, taking the
 * structure from the fixture and channel and the user settings from the overrides.
 */
using System.Xml.Serialization;
using RALBENOR.Data.Fixtures;

namespace RALBENOR.Data.Models;

[Serializable]
public sealed record FaderState
{
    [XmlAttribute]
    public Guid Id { get; init; }

    [XmlAttribute]
    public int DmxAddress { get; init; }

    [XmlAttribute]
    public bool IsVirtual { get; init; }

    [XmlAttribute]
    public Guid OwnerFixtureId { get; init; }

    [XmlAttribute]
    public double Value { get; init; }

    [XmlAttribute]
    public bool Inverted { get; init; }

    [XmlAttribute]
    public bool IsLocked { get; init; }

    [XmlAttribute]
    public double Minimum { get; init; }

    /// <summary>
    /// Maximum and UpperBound default to 255, while Minimum and LowerBound default to 0. A record
    /// created without them therefore spans the full byte range.
    /// </summary>
    [XmlAttribute]
    public double Maximum { get; init; } = 255;

    [XmlAttribute]
    public byte LowerBound { get; init; }

    [XmlAttribute]
    public byte UpperBound { get; init; } = 255;

    [XmlAttribute]
    public int SoundLevel { get; init; }

    [XmlAttribute]
    public int SoundAttack { get; init; }

    [XmlAttribute]
    public int SoundRelease { get; init; }

    [XmlAttribute]
    public int SoundBandIndex { get; init; }

    [XmlAttribute]
    public MidiEventType MidiEventType { get; init; }

    [XmlAttribute]
    public byte MidiEventChannel { get; init; }

    [XmlAttribute]
    public byte MidiEventId { get; init; }

    [XmlAttribute]
    public ushort VstId { get; init; }

    [XmlElement(IsNullable = true)]
    public double? ShadowValue { get; init; }

    /// <summary>
    /// Copies the Fader's values directly. IsVirtual and OwnerFixtureId stay at their defaults, and
    /// the bounds are always reset to 0..255 whatever the fader holds.
    /// </summary>
    public static FaderState FromFader(Fader fader)
    {
        return new()
        {
            Id = fader.Id,
            DmxAddress = fader.DmxAddress,
            Value = fader.Value,
            Inverted = fader.Inverted,
            IsLocked = fader.IsLocked,
            Minimum = fader.Minimum,
            Maximum = fader.Maximum,
            LowerBound = 0,
            UpperBound = 255,
            SoundLevel = fader.SoundLevel,
            SoundAttack = fader.SoundAttack,
            SoundRelease = fader.SoundRelease,
            SoundBandIndex = fader.BandIndex,
            MidiEventType = fader.MidiEventType,
            MidiEventChannel = fader.MidiEventChannel,
            MidiEventId = fader.MidiEventId,
            VstId = fader.VstId,
            ShadowValue = fader.ShadowValue
        };
    }

    /// <summary>
    /// Id, range and bounds come from the channel, and OwnerFixtureId and the address base come
    /// from the fixture. Value, shadow value and every program setting come from the overrides, and
    /// IsVirtual is always false.
    /// </summary>
    public static FaderState Assemble(FixtureRecord fixture, ChannelRecord channel, FaderProgramData overrides)
    {
        return new()
        {
            Id = channel.Id,
            DmxAddress = DmxAddressOf(fixture, channel),
            IsVirtual = false,
            OwnerFixtureId = fixture.Id,
            Inverted = overrides.Inverted,
            IsLocked = overrides.IsLocked,
            Minimum = channel.Minimum,
            Maximum = channel.Maximum,
            LowerBound = channel.LowerBound,
            UpperBound = channel.UpperBound,
            Value = overrides.Value,
            ShadowValue = overrides.ShadowValue,
            MidiEventType = overrides.MidiEventType,
            MidiEventChannel = overrides.MidiEventChannel,
            MidiEventId = overrides.MidiEventId,
            SoundLevel = overrides.SoundLevel,
            SoundAttack = overrides.SoundAttack,
            SoundRelease = overrides.SoundRelease,
            SoundBandIndex = overrides.SoundBandIndex,
            VstId = overrides.VstId
        };
    }

    /// <summary>
    /// Adds the channel offset to the fixture's absolute start address; for example, a fixture
    /// starting at 101 with a channel offset of 3 gives address 104.
    /// </summary>
    public static int DmxAddressOf(FixtureRecord fixture, ChannelRecord channel)
    {
        return fixture.AbsoluteStartAddress + channel.Offset;
    }
}
