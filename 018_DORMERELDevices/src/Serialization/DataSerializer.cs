/*
 * Converts structs to and from raw bytes using their marshalled layout, and trims null-terminated
 * char buffers into strings. One lazily created instance is shared through Instance.
 */
using System;
using System.Runtime.InteropServices;
using CommunityToolkit.Diagnostics;

namespace DORMEREL.Devices.Serialization;

public class DataSerializer : IDataSerializer
{
    private static readonly Lazy<IDataSerializer> _instance = new(() => new DataSerializer());

    private DataSerializer()
    {
    }

    public static IDataSerializer Instance => _instance.Value;


    public byte[] ToBytes<S>(S obj) where S : struct
    {
        Guard.IsNotNull(obj);
        var size = Marshal.SizeOf(obj);
        var bytes = new byte[size];
        var unManagedDataPointer = Marshal.AllocHGlobal(size);
        Marshal.StructureToPtr(obj, unManagedDataPointer, false);
        Marshal.Copy(unManagedDataPointer, bytes, 0, size);
        Marshal.FreeHGlobal(unManagedDataPointer);
        return bytes;
    }


    public S ToStruct<S>(byte[] data) where S : struct
    {
        Guard.IsNotNull(data);
        // Only the first size bytes are read; a longer array is accepted and the remaining bytes
        // are ignored.
        var size = Marshal.SizeOf<S>();
        if (data.Length < size)
        {
            throw new ArgumentException(
                $"Not enough data to fill struct.Type: {typeof(S).Name}, Array length (received): {data.Length}; required: {size}",
                nameof(data));
        }

        // Pinning keeps the array from moving while PtrToStructure reads from its address; the
        // finally block releases the pin even if the read throws.
        var dataPointer = GCHandle.Alloc(data, GCHandleType.Pinned);
        S result;

        try
        {
            result = Marshal.PtrToStructure<S>(dataPointer.AddrOfPinnedObject())!;
        }
        finally
        {
            dataPointer.Free();
        }

        return result;
    }

    /// <summary>
    /// A null buffer gives an empty string. Otherwise the text stops at the first '\0', e.g.
    /// {'A','B','\0','C'} gives "AB", and a buffer with no '\0' is used whole.
    /// </summary>
    public string ToString(char[] chars) => chars is null
        ? string.Empty
        : new string(chars, 0, Array.IndexOf(chars, '\0') is var end && end >= 0 ? end : chars.Length);
}
