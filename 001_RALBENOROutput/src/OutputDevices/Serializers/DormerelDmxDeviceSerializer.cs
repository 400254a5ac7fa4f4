using System;
using System.Linq;
using System.Text;

namespace RALBENOR.Output.OutputDevices.Serializers
{
    /// <summary>
    /// Wraps a payload in a frame with a start delimiter, label, 16-bit little-endian length and an
    /// end delimiter.
    /// </summary>
    public sealed class DormerelDmxDeviceSerializer : IMessageSerializer
    {
        private readonly byte label;
        private readonly byte[] data;

        public DormerelDmxDeviceSerializer(byte label) : this(label, Array.Empty<byte>()) { }


        public DormerelDmxDeviceSerializer(byte label, byte[] data)
        {
            this.label = label;
            // A null payload becomes an empty one, so Create always has an array to copy.
            this.data = data ?? Array.Empty<byte>();
        }
        public DormerelDmxDeviceSerializer(byte label, IMessageSerializer data)
        {
            this.label = label;
            // The inner serializer runs once, here, and its bytes are kept for every later Create
            // call.
            this.data = data?.Create() ?? Array.Empty<byte>();
        }

        private byte Label => label;

        private byte[] Data => data;

        public byte[] Create()
        {
            //prepare the send data
            var dataSize = 5 + Data.Length;

            var packet = new byte[dataSize];
            packet[0] = 0x7e; //Start of message delimiter
            packet[1] = Label; //Label

            var length = BitConverter.GetBytes(Data.Length);
            // The length is forced into little-endian order so byte 0 is always the low byte.
            if (!BitConverter.IsLittleEndian) Array.Reverse(length);

            packet[2] = length[0]; //Data length LSB
            packet[3] = length[1]; //Data length MSB

            // The payload sits between the 4-byte header and the end delimiter in the last byte.
            Buffer.BlockCopy(Data, 0, packet, 4, Data.Length);

            packet[dataSize - 1] = 0xe7; //End of message delimiter

            return packet;

        }
    }
}
