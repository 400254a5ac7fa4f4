/*
 * Holds one network universe's channel bytes with its id, source and receive time; the channel
 * array is set once at construction, and only its contents can change.
 */
using System.Text.Json.Serialization;

namespace RALBENOR.Data.Models.Network;

public sealed class Universe : IUniverse
{
    private ushort _id;
    private readonly byte[] _value;
    private string _source = string.Empty;
    private DateTimeOffset _receivedAtUtc = DateTimeOffset.MinValue;

    public Universe()
    {
        _value = new byte[AppConstraints.UniverseSize];
    }

    public Universe(byte[] channels)
    {
        // Keeps the caller's array itself, so later writes through either reference show in
        // Channels; its length is not checked.
        _value = channels;
    }

    public ushort Id
    {
        get => _id;
        set => _id = value;
    }

    /// <summary>
    /// Left out of JSON serialization, so only the metadata is written.
    /// </summary>
    [JsonIgnore]
    public byte[] Channels => _value;

    public string Source
    {
        get => _source;
        set => _source = value;
    }

    public DateTimeOffset ReceivedAtUtc
    {
        get => _receivedAtUtc;
        set => _receivedAtUtc = value;
    }
}
