/*
 * Holds one fader's settings as an immutable record, with hand-written equality and hashing over
 * the same sixteen properties, leaving out Value and UserValue. Because the record is sealed,
 * these replace the compiler-generated members. As a result, two faders that differ only in their
 * current values compare equal and hash alike.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RALBENOR.Data.Models.State;

public sealed record FixtureFaderState
{
    public int BandIndex { get; init; }

    public int DmxAddress { get; init; }

    public Guid Id { get; init; }

    public bool Inverted { get; init; }

    public bool IsLocked { get; init; }

    public string MappingName { get; init; } = string.Empty;

    public double Maximum { get; init; }

    public byte MidiEventChannel { get; init; }

    public byte MidiEventId { get; init; }

    public MidiEventType MidiEventType { get; init; }

    public double Minimum { get; init; }

    public DmxChannelConfigState Settings { get; init; } = new();

    public int SoundAttack { get; init; }

    public int SoundLevel { get; init; }

    public int SoundRelease { get; init; }

    /// <summary>
    /// UserValue is not part of Equals or GetHashCode, so changing it alone leaves the record equal
    /// to its earlier copy.
    /// </summary>
    public double UserValue { get; init; }

    /// <summary>
    /// Value is also left out of equality and hashing, like UserValue.
    /// </summary>
    public double Value { get; init; }

    public ushort VstId { get; init; }

    /// <summary>
    /// Null returns false and the same instance returns true at once; otherwise the fields are
    /// compared one by one. Doubles use double.Equals, so two NaN Maximum values count as equal.
    /// string.Equals compares MappingName ordinally. Settings equality rests on
    /// DmxChannelConfigState's own Equals.
    /// </summary>
    public bool Equals(FixtureFaderState? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(other, this))
        {
            return true;
        }

        return BandIndex.Equals(other.BandIndex)
            && DmxAddress.Equals(other.DmxAddress)
            && Id.Equals(other.Id)
            && Inverted.Equals(other.Inverted)
            && IsLocked.Equals(other.IsLocked)
            && string.Equals(MappingName, other.MappingName)
            && Maximum.Equals(other.Maximum)
            && MidiEventChannel.Equals(other.MidiEventChannel)
            && MidiEventId.Equals(other.MidiEventId)
            && MidiEventType.Equals(other.MidiEventType)
            && Minimum.Equals(other.Minimum)
            && EqualityComparer<DmxChannelConfigState>.Default.Equals(Settings, other.Settings)
            && SoundAttack.Equals(other.SoundAttack)
            && SoundLevel.Equals(other.SoundLevel)
            && SoundRelease.Equals(other.SoundRelease)
            && VstId.Equals(other.VstId);
    }

    /// <summary>
    /// Adds exactly the fields that Equals compares, so equal instances always hash alike. A field
    /// added to Equals must be added here too, or hashed collections will miss matches.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(BandIndex);
        hash.Add(DmxAddress);
        hash.Add(Id);
        hash.Add(Inverted);
        hash.Add(IsLocked);
        hash.Add(MappingName);
        hash.Add(Maximum);
        hash.Add(MidiEventChannel);
        hash.Add(MidiEventId);
        hash.Add(MidiEventType);
        hash.Add(Minimum);
        hash.Add(Settings);
        hash.Add(SoundAttack);
        hash.Add(SoundLevel);
        hash.Add(SoundRelease);
        hash.Add(VstId);
        return hash.ToHashCode();
    }
}
