/*
 * Turns a raw byte payload into channel values, where each byte's index is its channel number.
 * Deserialize(data) builds a dictionary from the bytes, and Deserialize(universeId, data) copies
 * that dictionary into a new Universe. DeserializeDataToUniverse refills an existing universe in
 * place instead.
 */
using System;
using System.Collections.Generic;
using RALBENOR.Data.Models.Network;




namespace RALBENOR.Output.Network;

public class UniverseDeserializer : IUniverseDeserializer
{
    /// <inheritdoc />
    public virtual IReadOnlyDictionary<ushort, byte> Deserialize(byte[] data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        var length = data.Length;

        // Payloads longer than 512 bytes throw; an empty array gives an empty dictionary.
        if (length > 512)
        {
            throw new ArgumentOutOfRangeException(nameof(data));
        }

        Dictionary<ushort, byte> channels = new Dictionary<ushort, byte>();
        // The length is at most 512 here, so the ushort counter cannot wrap around.
        for (ushort channel = 0; channel < length; ++channel)
        {
            channels.Add(channel, data[channel]);
        }

        return channels;
    }

    /// <inheritdoc />
    public virtual IUniverse Deserialize(ushort universeId, byte[] data)
    {
        IReadOnlyDictionary<ushort, byte> channels = Deserialize(data);

        Universe universe = new Universe()
        {
            Id = universeId
        };

        foreach (KeyValuePair<ushort, byte> channel in channels)
        {
            universe.Channels[channel.Key] = channel.Value;
        }

        return universe;
    }

    public void DeserializeDataToUniverse(ushort universeId, byte[] data, IUniverse universe)
    {
        // Clearing first means a null or short payload leaves zeros behind; for example, 3 bytes
        // into 512 channels sets channels 0 to 2 and zeroes the rest.
        Array.Clear(universe.Channels, 0, universe.Channels.Length);
        universe.Id = universeId;

        if (data == null)
        {
            return;
        }

        // Unlike Deserialize, there is no 512 check here: bytes beyond the universe's channel
        // count are dropped.
        int length = Math.Min(data.Length, universe.Channels.Length);
        Array.Copy(data, universe.Channels, length);
    }
}
