/*
 * Base class for fixed-size serializers: subclasses convert values to and from byte arrays, and
 * this class adds reading from and writing to streams.
 */
using System.IO;
using CommunityToolkit.Diagnostics;

namespace DORMEREL.Devices.Serialization;

internal abstract class GenericDataSerializer<T> : IGenericDataSerializer<T>
{
    public T Deserialize(BinaryReader reader)
    {
        Guard.IsNotNull(reader);
        // ReadBytes can return fewer bytes at the end of the stream, and Deserialize then receives
        // the short array.
        var bytes = reader.ReadBytes(BinarySize);
        return Deserialize(bytes);
    }

    public void SerializeTo(BinaryWriter writer, T data)
    {
        Guard.IsNotNull(writer);
        var bytes = Serialize(data);
        writer.Write(bytes);
    }

    public abstract int BinarySize { get; }

    public abstract T Deserialize(byte[] data);
    public abstract byte[] Serialize(T data);
}
