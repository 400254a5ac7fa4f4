/*
 * Declares serializing an int-keyed byte map into an array, and accepting arrays back into a
 * cache.
 */
using System.Collections.Generic;

namespace RALBENOR.Output.Network
{
    public interface INetworkUniverseSerializer
    {
        byte[] Serialize(IDictionary<int, byte> dmxAddress);
        void ReturnToCache(byte[] data);
    }
}
