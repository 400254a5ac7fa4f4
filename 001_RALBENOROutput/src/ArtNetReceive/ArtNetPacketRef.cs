using System;
using System.Net;

namespace RALBENOR.Output.ArtNetReceive
{
    /// <summary>
    /// Lazy view over a received ArtNet datagram inside the receiver's buffer.
    ///
    /// Zero-copy and allocation-free by design — this is a ref struct, so it can
    /// only live on the stack. It is valid ONLY for the duration of the
    /// <see cref="ArtNetPacketHandler"/> call it is handed to; the instant the
    /// handler returns, the receiver reclaims the underlying buffer.
    ///
    /// Lifetime rule:
    ///   - Do NOT store it in a field.
    ///   - Do NOT capture it in a lambda or async method.
    ///   - If you need the payload out, copy what you need first.
    /// </summary>
    public readonly ref partial struct ArtNetPacketRef
    {
        /// <summary>The full datagram – zero-copy slice of the receiver's buffer.</summary>
        public readonly ReadOnlySpan<byte> Raw;

        /// <summary>ArtDmx dimmer data only; empty for every other OpCode.</summary>
        public readonly ReadOnlySpan<byte> DmxData;

        public readonly ArtNetOpCodeFlags OpCode;
        public readonly ushort Universe;
        public readonly IPEndPoint Source;

        // Id[8] + OpCode[2]: the least a datagram must carry to be classified.
        private const int MinimumLength = 10;

        // ArtDmx wire layout.
        private const int HeaderSize = 18;           // Id[8] + OpCode[2] + ProtVer[2] + Sequence + Physical + Universe[2] + Length[2]

        // Wire opcodes, little-endian-decoded.
        private const ushort OpDmx = 0x5000;
        private const ushort OpPoll = 0x2000;
        private const ushort OpPollReply = 0x2100;
        private const ushort OpSync = 0x5200;

        private ArtNetPacketRef(
            ReadOnlySpan<byte> raw,
            ReadOnlySpan<byte> dmxData,
            ArtNetOpCodeFlags opCode,
            ushort universe,
            IPEndPoint source)
        {
            Raw = raw;
            DmxData = dmxData;
            OpCode = opCode;
            Universe = universe;
            Source = source;
        }

        /// <summary>
        /// Parses a datagram already validated by the receiver loop.
        /// Returns false when the packet is too short or lacks the protocol
        /// signature.
        /// </summary>
        public static bool TryParse(ReadOnlySpan<byte> raw, IPEndPoint source, out ArtNetPacketRef packet)
        {
            packet = default;

            if (raw.Length < MinimumLength)
                return false;

            // Rejects any datagram whose first 8 bytes differ from the protocol signature.
            if (!ArtDmxSignature.AsSpan().SequenceEqual(raw.Slice(0, 8)))
                return false;

            // The opcode is little-endian on the wire: bytes 0x00, 0x50 decode to 0x5000.
            var opCode = MapOpCode((ushort)(raw[8] | (raw[9] << 8)));

            // Only ArtDmx carries a universe and channel data; every other opcode gets an empty
            // DmxData and universe 0.
            if (opCode == ArtNetOpCodeFlags.Dmx)
            {
                if (raw.Length < HeaderSize)
                    return false;

                // Universe is little-endian, while the length below is big-endian: bytes 0x02,
                // 0x00 give 512.
                var universe = (ushort)(raw[14] | (raw[15] << 8));

                var dmxLength = (raw[16] << 8) | raw[17];

                // A zero length or a length that runs past the datagram rejects the packet rather
                // than slicing out of range.
                if (dmxLength <= 0 || HeaderSize + dmxLength > raw.Length)
                    return false;

                packet = new ArtNetPacketRef(
                    raw,
                    dmxData: raw.Slice(HeaderSize, dmxLength),
                    opCode,
                    universe,
                    source);
                return true;
            }

            // Unknown opcodes still parse, mapped to None, so subscribers filter them out by flag.
            packet = new ArtNetPacketRef(raw, default, opCode, universe: 0, source);
            return true;
        }

        /// <summary>
        /// Any opcode outside these four maps to None.
        /// </summary>
        private static ArtNetOpCodeFlags MapOpCode(ushort decoded) => decoded switch
        {
            OpDmx => ArtNetOpCodeFlags.Dmx,
            OpPoll => ArtNetOpCodeFlags.Poll,
            OpPollReply => ArtNetOpCodeFlags.PollReply,
            OpSync => ArtNetOpCodeFlags.Sync,
            _ => ArtNetOpCodeFlags.None,
        };
    }
}
