/*
 * Converts values of one type to and from bytes, whole arrays or streams.
 */
using System.IO;

namespace DORMEREL.Devices.Serialization;

public interface IGenericDataSerializer<T>
{
    int BinarySize { get; }

    T Deserialize(byte[] data);

    T Deserialize(BinaryReader reader);

    byte[] Serialize(T data);

    void SerializeTo(BinaryWriter writer, T data);
}
