/*
 * Turns raw bytes into a ushort-to-byte map or a new universe for an id, or fills an existing
 * universe.
 */
using System.Collections.Generic;
using RALBENOR.Data.Models.Network;

namespace RALBENOR.Output.Network;

public interface IUniverseDeserializer
{
  IReadOnlyDictionary<ushort, byte> Deserialize(byte[] data);
  IUniverse Deserialize(ushort universeId, byte[] data);
  void DeserializeDataToUniverse(ushort universeId, byte[] data, IUniverse universe);
}
