/*
 * Two-byte ushort serializer that uses BitConverter's platform byte order, optionally swapped. On
 * a little-endian machine with reversing on, 0x1234 is written as {0x12,0x34}.
 */
using System;
using System.Linq;
using CommunityToolkit.Diagnostics;
using DORMEREL.Devices;

namespace DORMEREL.Devices.Serialization;

internal sealed class UInt16Serializer : GenericDataSerializer<ushort>
{
    private readonly bool _reverse;


    public UInt16Serializer(bool reverseBytes)
    {
        _reverse = reverseBytes;
        BinarySize = 2;
    }

    public override int BinarySize { get; }

    public override ushort Deserialize(byte[] data)
    {
        Guard.HasSizeGreaterThanOrEqualTo(data, 2);
        // The range slice copies the first two bytes, so reversing leaves the input untouched; any
        // bytes after the first two are ignored.
        var portData = data[..2];
        if (_reverse)
        {
            Array.Reverse(portData);
        }

        return BitConverter.ToUInt16(portData, 0);
    }

    public override byte[] Serialize(ushort data)
    {
        var dataBytes = BitConverter.GetBytes(data);
        if (_reverse)
        {
            Array.Reverse(dataBytes);
        }

        return dataBytes;
    }
}
