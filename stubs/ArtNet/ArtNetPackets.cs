// Stand-in for the "ArtNet" package (ArtNet.Packets / ArtNet.IO / ArtNet.Enums): the Art-Net
// packets the program builds and parses, in the Art-Net 4 wire layout, with only the members it calls.
using System.Text;

namespace ArtNet.Enums
{
    public enum ArtNetOpCodes : ushort
    {
        None = 0,
        Poll = 0x2000,
        PollReply = 0x2100,
        Dmx = 0x5000,
    }
}

namespace ArtNet.IO
{
    /// <summary>A received datagram: the bytes and how many of them are valid.</summary>
    public class ArtNetRecieveData
    {
        public byte[] buffer = new byte[1500];
        public int DataLength;
    }
}

namespace ArtNet.Packets
{
    using ArtNet.Enums;
    using ArtNet.IO;

    public class ArtNetPacket
    {
        internal static readonly byte[] Id = Encoding.ASCII.GetBytes("Art-Net\0");
        internal const ushort ProtocolVersion = 14;

        public ArtNetPacket(ArtNetOpCodes opCode) => OpCode = opCode;

        public ArtNetOpCodes OpCode { get; protected set; }

        /// <summary>Reads the opcode of a datagram, or None when it carries no Art-Net id.</summary>
        public static ArtNetOpCodes ReadOpCode(ArtNetRecieveData data)
        {
            if (data.DataLength < 10 || !data.buffer.AsSpan(0, 8).SequenceEqual(Id)) return ArtNetOpCodes.None;
            return (ArtNetOpCodes)(data.buffer[8] | data.buffer[9] << 8);
        }

        /// <summary>Builds the packet class of a datagram (Poll, PollReply, Dmx), or null for others.</summary>
        public static ArtNetPacket? Create(ArtNetRecieveData data) => ReadOpCode(data) switch
        {
            ArtNetOpCodes.Poll => new ArtPollPacket(),
            ArtNetOpCodes.PollReply => new ArtPollReplyPacket(data),
            ArtNetOpCodes.Dmx => new ArtNetDmxPacket(data),
            _ => null,
        };

        protected void WriteHeader(BinaryWriter w)
        {
            w.Write(Id);
            w.Write((ushort)OpCode);
        }

        protected static void WriteBigEndian(BinaryWriter w, ushort value)
        {
            w.Write((byte)(value >> 8));
            w.Write((byte)value);
        }

        protected static void WriteFixedString(BinaryWriter w, string? value, int length)
        {
            var bytes = new byte[length];
            if (value != null) Encoding.ASCII.GetBytes(value, 0, Math.Min(value.Length, length - 1), bytes, 0);
            w.Write(bytes);
        }

        protected static string ReadFixedString(byte[] buffer, int offset, int length)
        {
            var end = Array.IndexOf(buffer, (byte)0, offset, length);
            return Encoding.ASCII.GetString(buffer, offset, (end < 0 ? offset + length : end) - offset);
        }

        public virtual byte[] ToArray()
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            WriteHeader(w);
            WriteBody(w);
            w.Flush();
            return ms.ToArray();
        }

        protected virtual void WriteBody(BinaryWriter w)
        {
        }
    }

    public class ArtPollPacket : ArtNetPacket
    {
        public ArtPollPacket() : base(ArtNetOpCodes.Poll)
        {
        }

        public byte TalkToMe { get; set; }
        public byte Priority { get; set; }

        protected override void WriteBody(BinaryWriter w)
        {
            WriteBigEndian(w, ProtocolVersion);
            w.Write(TalkToMe);
            w.Write(Priority);
        }
    }

    public class ArtNetDmxPacket : ArtNetPacket
    {
        public ArtNetDmxPacket() : base(ArtNetOpCodes.Dmx)
        {
        }

        public ArtNetDmxPacket(ArtNetRecieveData data) : this()
        {
            var b = data.buffer;
            Sequence = b[12];
            Physical = b[13];
            Universe = (short)(b[14] | b[15] << 8);
            var length = Math.Min(b[16] << 8 | b[17], Math.Max(0, data.DataLength - 18));
            DmxData = b.AsSpan(18, length).ToArray();
        }

        public byte Sequence { get; set; }
        public byte Physical { get; set; }
        public short Universe { get; set; }
        public byte[] DmxData { get; set; } = new byte[512];

        protected override void WriteBody(BinaryWriter w)
        {
            WriteBigEndian(w, ProtocolVersion);
            w.Write(Sequence);
            w.Write(Physical);
            w.Write(Universe);
            WriteBigEndian(w, (ushort)DmxData.Length);
            w.Write(DmxData);
        }
    }

    public class ArtPollReplyPacket : ArtNetPacket
    {
        public ArtPollReplyPacket() : base(ArtNetOpCodes.PollReply)
        {
        }

        /// <summary>Parses an ArtPollReply datagram (Art-Net 4 layout).</summary>
        public ArtPollReplyPacket(ArtNetRecieveData data) : this()
        {
            var b = data.buffer;
            IpAddress = b.AsSpan(10, 4).ToArray();
            Port = (short)(b[14] | b[15] << 8);
            FirmwareVersion = (short)(b[16] << 8 | b[17]);
            SubSwitch = (short)(b[18] << 8 | b[19]);
            Oem = (short)(b[20] << 8 | b[21]);
            ShortName = ReadFixedString(b, 26, 18);
            LongName = ReadFixedString(b, 44, 64);
            PortCount = (short)(b[172] << 8 | b[173]);
            PortTypes = b.AsSpan(174, 4).ToArray();
            GoodInput = b.AsSpan(178, 4).ToArray();
            GoodOutput = b.AsSpan(182, 4).ToArray();
            SwIn = b.AsSpan(186, 4).ToArray();
            SwOut = b.AsSpan(190, 4).ToArray();
            MacAddress = b.AsSpan(201, 6).ToArray();
        }

        public byte[] IpAddress { get; set; } = new byte[4];
        public short Port { get; set; } = 0x1936;
        public short FirmwareVersion { get; set; }
        public short SubSwitch { get; set; }
        public short Oem { get; set; }
        public string ShortName { get; set; } = string.Empty;
        public string LongName { get; set; } = string.Empty;
        public short PortCount { get; set; }
        public byte[] PortTypes { get; set; } = new byte[4];
        public byte[] GoodInput { get; set; } = new byte[4];
        public byte[] GoodOutput { get; set; } = new byte[4];
        public byte[] SwIn { get; set; } = new byte[4];
        public byte[] SwOut { get; set; } = new byte[4];
        public byte[] MacAddress { get; set; } = new byte[6];

        /// <summary>The 15-bit port-address of one input or output port: net, sub-net, switch.</summary>
        public int UniverseAddress(bool outputs, int port)
        {
            var sw = outputs ? SwOut : SwIn;
            return (SubSwitch & 0x7F00) << 0 | (SubSwitch & 0x0F) << 4 | sw[port] & 0x0F;
        }

        protected override void WriteBody(BinaryWriter w)
        {
            w.Write(IpAddress);
            w.Write(Port);
            WriteBigEndian(w, (ushort)FirmwareVersion);
            WriteBigEndian(w, (ushort)SubSwitch);
            WriteBigEndian(w, (ushort)Oem);
            // This stub always writes zero for the UBEA version, Status1 and ESTA manufacturer
            // fields, and below it writes an empty node report and zeroed trailing fields. The
            // ArtNet package instead writes the values of the packet's own properties for these
            // fields.
            w.Write((byte)0); // ubea version
            w.Write((byte)0); // status 1
            w.Write((ushort)0); // esta manufacturer
            WriteFixedString(w, ShortName, 18);
            WriteFixedString(w, LongName, 64);
            WriteFixedString(w, string.Empty, 64); // node report
            WriteBigEndian(w, (ushort)PortCount);
            w.Write(PortTypes);
            w.Write(GoodInput);
            w.Write(GoodOutput);
            w.Write(SwIn);
            w.Write(SwOut);
            w.Write(new byte[7]); // acn priority, sw macro, sw remote, spare x3, style
            w.Write(MacAddress);
            w.Write(new byte[32]); // bind ip, bind index, status 2, good output b, status 3, filler
        }
    }
}
